/*
 * Plays background music from Resources through one AudioSource created on first Initialize, with
 * volume taken from an AudioSettings object. PlayBGM reads _source directly, so Initialize must
 * run first, and UpdateVolume does nothing until both the source and the settings exist.
 */
using UnityEngine;

namespace GameLogic
{
    /// <summary>
    /// BGMを Resources/Audio/BGM から読み込んで再生する
    /// </summary>
    public class BGMManager : MonoBehaviour
    {
        private AudioSource _source;
        private AudioSettings _settings;

        public void Initialize(AudioSettings settings)
        {
            _settings = settings;
            // Calling Initialize again reuses the existing source.
            if (_source == null)
            {
                _source = gameObject.AddComponent<AudioSource>();
            }
            _source.loop = true;
            UpdateVolume();
        }

        /// <summary>
        /// BGMを再生する。同じ曲が再生中ならそのまま続ける
        /// </summary>
        public void PlayBGM(string bgmName, bool loop)
        {
            var clip = Resources.Load<AudioClip>("Audio/BGM/" + bgmName);
            if (clip == null)
            {
                CustomLogger.LogWarning($"BGMが見つかりません: {bgmName}");
                return;
            }
            if (_source.clip == clip && _source.isPlaying) return;

            _source.clip = clip;
            // The loop argument overrides the looping set in Initialize.
            _source.loop = loop;
            UpdateVolume();
            _source.Play();
        }

        /// <summary>
        /// BGMを止める。fade は受け取るが、常にすぐ止める
        /// </summary>
        public void StopBGM(bool fade)
        {
            if (_source != null)
            {
                _source.Stop();
            }
        }

        public void UpdateVolume()
        {
            if (_source == null || _settings == null) return;
            // Volume is master × BGM, e.g. 1 × 0.5 = 0.5; with BGM disabled it is 0.
            _source.volume = _settings.isBgmEnabled ? _settings.masterVolume * _settings.bgmVolume : 0f;
        }
    }
}
