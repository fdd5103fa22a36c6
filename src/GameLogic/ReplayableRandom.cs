/*
 * Wraps one process-wide System.Random, so draws made through it come from a single seeded stream,
 * and seeding from a battle ID makes the same ID yield the same sequence. Because the stream is
 * shared, values depend on the order and number of calls from all callers: one extra or reordered
 * draw shifts every value after it. Initialize or InitializeFromBattleId must run first. Every
 * draw method throws InvalidOperationException before that and again after Reset.
 */
using System;

namespace GameLogic
{
    /// <summary>
    /// 再現可能なランダム値生成クラス
    /// バトルIDベースのシードを使用して同じバトル結果を再現
    /// </summary>
    public static class ReplayableRandom
    {
        private static Random _globalRandom;
        private static int _seed;
        private static bool _isInitialized = false;
        
        /// <summary>
        /// シード値でランダム生成器を初期化
        /// </summary>
        public static void Initialize(int seed)
        {
            _seed = seed;
            // A new generator restarts the sequence, so calling this again with the same seed
            // repeats the draws from the start.
            _globalRandom = new Random(seed);
            _isInitialized = true;
        }
        
        /// <summary>
        /// バトルIDから直接シードを生成して初期化
        /// </summary>
        public static void InitializeFromBattleId(string battleId)
        {
            // Polynomial string hash: each character's code is added to 31 times the running
            // value, and overflow wraps in the default unchecked context. For "ab": 97, then
            // 97*31+98 = 3105. An empty ID gives seed 0, and a null ID throws on Length.
            int seed = 0;
            for (int i = 0; i < battleId.Length; i++)
            {
                seed = seed * 31 + battleId[i];
            }
            Initialize(seed);
        }
        
        /// <summary>
        /// 現在のシード値を取得
        /// </summary>
        public static int CurrentSeed => _seed;
        
        /// <summary>
        /// 初期化状態を確認
        /// </summary>
        public static bool IsInitialized => _isInitialized;
        
        /// <summary>
        /// ランダム整数（0以上、int.MaxValue未満）
        /// </summary>
        public static int Next()
        {
            if (!_isInitialized)
                throw new InvalidOperationException("ReplayableRandom is not initialized. Call Initialize() first.");
                
            return _globalRandom.Next();
        }
        
        /// <summary>
        /// ランダム整数（0以上、maxValue未満）
        /// </summary>
        public static int Next(int maxValue)
        {
            if (!_isInitialized)
                throw new InvalidOperationException("ReplayableRandom is not initialized. Call Initialize() first.");
                
            // maxValue goes straight to Random, which throws ArgumentOutOfRangeException when it
            // is negative.
            return _globalRandom.Next(maxValue);
        }
        
        /// <summary>
        /// ランダム整数（minValue以上、maxValue未満）
        /// </summary>
        public static int Next(int minValue, int maxValue)
        {
            if (!_isInitialized)
                throw new InvalidOperationException("ReplayableRandom is not initialized. Call Initialize() first.");
                
            // The range goes straight to Random, which throws ArgumentOutOfRangeException when
            // minValue is greater than maxValue.
            return _globalRandom.Next(minValue, maxValue);
        }
        
        /// <summary>
        /// ランダム浮動小数点（0.0以上、1.0未満）
        /// </summary>
        public static double NextDouble()
        {
            if (!_isInitialized)
                throw new InvalidOperationException("ReplayableRandom is not initialized. Call Initialize() first.");
                
            return _globalRandom.NextDouble();
        }
        
        /// <summary>
        /// バイト配列をランダム値で埋める
        /// </summary>
        public static void NextBytes(byte[] buffer)
        {
            if (!_isInitialized)
                throw new InvalidOperationException("ReplayableRandom is not initialized. Call Initialize() first.");
                
            _globalRandom.NextBytes(buffer);
        }
        
        /// <summary>
        /// 現在の状態をリセット
        /// </summary>
        public static void Reset()
        {
            // Clears the generator and flag, so every draw method throws until Initialize runs
            // again.
            _isInitialized = false;
            _globalRandom = null;
            _seed = 0;
        }
    }
}
