/*
 * Plays sound effects through a single AudioSource that Initialize adds to this object. Each play
 * loads the clip by name from Resources under Audio/SE. The source volume, master times SE volume,
 * is applied in Initialize and again by UpdateVolume whenever the settings change. The named
 * helpers all call PlaySE at full volume and normal pitch.
 */
using UnityEngine;

namespace GameLogic
{
    /// <summary>
    /// 効果音を Resources/Audio/SE から読み込んで再生する
    /// </summary>
    public class SEManager : MonoBehaviour
    {
        private AudioSource _source;
        private AudioSettings _settings;

        public void Initialize(AudioSettings settings)
        {
            _settings = settings;
            if (_source == null)
            {
                _source = gameObject.AddComponent<AudioSource>();
            }
            UpdateVolume();
        }

        /// <summary>
        /// 効果音を1回再生する。loop のときはループ再生する
        /// </summary>
        public void PlaySE(string seName, float volume, float pitch, bool loop)
        {
            // Before Initialize there is no source, so every call returns silently.
            if (_source == null || !_settings.isSeEnabled) return;

            var clip = Resources.Load<AudioClip>("Audio/SE/" + seName);
            if (clip == null)
            {
                CustomLogger.LogWarning($"SEが見つかりません: {seName}");
                return;
            }

            // 音源の音量（マスター×SE）に volume を掛けた大きさで鳴る
            _source.pitch = pitch;
            // A looped sound occupies the source's clip slot, so a new loop replaces the previous
            // one, and StopAllSE ends it. One-shots layer on top without touching the clip.
            if (loop)
            {
                _source.clip = clip;
                _source.loop = true;
                _source.Play();
            }
            else
            {
                _source.PlayOneShot(clip, volume);
            }
        }

        /// <summary>
        /// 攻撃音。渡された名前の効果音を鳴らす
        /// </summary>
        public void PlayAttackSE(string weaponType)
        {
            // The weapon type string is used directly as the clip file name.
            PlaySE(weaponType, 1f, 1f, false);
        }

        public void PlayHitSE(bool isCritical)
        {
            PlaySE(isCritical ? "hit_critical" : "hit_normal", 1f, 1f, false);
        }

        public void PlayHealSE()
        {
            PlaySE("heal", 1f, 1f, false);
        }

        public void StopAllSE()
        {
            if (_source != null)
            {
                _source.Stop();
            }
        }

        public void UpdateVolume()
        {
            if (_source == null || _settings == null) return;
            // For example, master 0.8 and SE 0.5 give a source volume of 0.4. With SE disabled the
            // volume is 0 whatever the sliders say.
            _source.volume = _settings.isSeEnabled ? _settings.masterVolume * _settings.seVolume : 0f;
        }
    }
}
