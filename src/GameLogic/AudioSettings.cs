/*
 * Holds master, BGM and SE volumes and the BGM and SE on/off flags, and stores them in
 * PlayerPrefs: volumes as invariant-culture strings, flags as 0 or 1. BGMManager reads these
 * public fields directly for its volume.
 */
using System.Globalization;
using UnityEngine;

namespace GameLogic
{
    /// <summary>
    /// 音量とBGM/SEの有効設定。PlayerPrefsに保存する
    /// </summary>
    public class AudioSettings
    {
        private const string MasterVolumeKey = "audio_master_volume";
        private const string BgmVolumeKey = "audio_bgm_volume";
        private const string SeVolumeKey = "audio_se_volume";
        private const string BgmEnabledKey = "audio_bgm_enabled";
        private const string SeEnabledKey = "audio_se_enabled";

        public float masterVolume = 1f;
        public float bgmVolume = 0.5f;
        public float seVolume = 0.8f;
        public bool isBgmEnabled = true;
        public bool isSeEnabled = true;

        /// <summary>
        /// 保存された設定を読み込む。保存がない項目は現在の値のまま
        /// </summary>
        public void LoadSettings()
        {
            // Current values serve as the defaults, so on a fresh instance with nothing saved, the
            // volumes stay at 1, 0.5 and 0.8.
            masterVolume = LoadFloat(MasterVolumeKey, masterVolume);
            bgmVolume = LoadFloat(BgmVolumeKey, bgmVolume);
            seVolume = LoadFloat(SeVolumeKey, seVolume);
            // Any stored nonzero int counts as enabled.
            isBgmEnabled = PlayerPrefs.GetInt(BgmEnabledKey, isBgmEnabled ? 1 : 0) != 0;
            isSeEnabled = PlayerPrefs.GetInt(SeEnabledKey, isSeEnabled ? 1 : 0) != 0;
        }

        /// <summary>
        /// 現在の設定を保存する
        /// </summary>
        public void SaveSettings()
        {
            // Volumes are written as invariant-culture strings, e.g. "0.5" even on a comma-decimal
            // locale, so LoadFloat can read them back.
            PlayerPrefs.SetString(MasterVolumeKey, masterVolume.ToString(CultureInfo.InvariantCulture));
            PlayerPrefs.SetString(BgmVolumeKey, bgmVolume.ToString(CultureInfo.InvariantCulture));
            PlayerPrefs.SetString(SeVolumeKey, seVolume.ToString(CultureInfo.InvariantCulture));
            PlayerPrefs.SetInt(BgmEnabledKey, isBgmEnabled ? 1 : 0);
            PlayerPrefs.SetInt(SeEnabledKey, isSeEnabled ? 1 : 0);
            // PlayerPrefs.Save writes the changes to storage instead of waiting for the
            // application to quit.
            PlayerPrefs.Save();
        }

        private static float LoadFloat(string key, float defaultValue)
        {
            var text = PlayerPrefs.GetString(key, "");
            // A missing key, or text that does not parse, gives the default passed in.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : defaultValue;
        }
    }
}
