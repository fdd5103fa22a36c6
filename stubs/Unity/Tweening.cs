// Stands in for DOTween (DG.Tweening). A plain stand-in: tweens run on the engine's frame loop in
// scaled time with linear easing; the start value is read when a tween starts (after its delay).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public delegate T DOGetter<out T>();

    public delegate void DOSetter<in T>(T pNewValue);

    /// <summary>Kept for the scripts' calls; every tween here runs linearly.</summary>
    public enum Ease
    {
        Linear,
        InQuad,
        OutQuad,
        InOutQuad,
        OutCubic,
        OutQuart,
        InBack,
        OutBack,
        InOutSine,
        OutSine,
        OutElastic
    }

    public enum LoopType
    {
        Restart,
        Yoyo
    }

    public enum RotateMode
    {
        Fast,
        FastBeyond360
    }

    public class Tween
    {
        internal object target;
        internal float duration;
        internal float delay;
        internal float elapsed;
        internal int loops = 1;
        internal LoopType loopType;
        internal TweenCallback onComplete;
        internal Action begin;
        internal Action<float> apply;
        internal bool begun;
        internal bool finished;

        internal Tween()
        {
        }

        internal float Full => loops < 0 ? float.PositiveInfinity : delay + duration * loops;

        /// <summary>Puts the tween at time t from its start (delay included).</summary>
        internal void Goto(float t)
        {
            if (t < delay) return;
            if (!begun)
            {
                begun = true;
                begin?.Invoke();
            }
            float local = t - delay, p = 1f;
            if (duration > 0f)
            {
                int cycle = (int)(local / duration);
                float f = local / duration - cycle;
                if (loops >= 0 && cycle >= loops)
                {
                    cycle = loops - 1;
                    f = 1f;
                }
                p = loopType == LoopType.Yoyo && cycle % 2 == 1 ? 1f - f : f;
            }
            apply?.Invoke(p);
        }

        internal void Advance(float dt)
        {
            if (target is UnityEngine.Object o && o == null)
            {
                finished = true;
                return;
            }
            elapsed += dt;
            Goto(Math.Min(elapsed, Full));
            if (elapsed >= Full) Complete();
        }

        internal void Complete()
        {
            if (finished) return;
            finished = true;
            try
            {
                onComplete?.Invoke();
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError(e.ToString());
            }
        }

        internal virtual void Stop()
        {
            finished = true;
        }
    }

    public class Tweener : Tween
    {
        internal Tweener()
        {
        }
    }

    /// <summary>Append places a tween after the others; Join runs it with the last appended one.</summary>
    public sealed class Sequence : Tween
    {
        private readonly List<(float at, Tween tween)> _items = new List<(float, Tween)>();
        private float _lastAt;

        internal Sequence()
        {
            apply = p =>
            {
                float time = p * duration;
                foreach (var (at, tween) in _items)
                {
                    if (time >= at || tween.begun) tween.Goto(Math.Clamp(time - at, 0f, tween.Full));
                }
            };
        }

        public Sequence Append(Tween t)
        {
            DOTween.active.Remove(t);
            _lastAt = duration;
            _items.Add((duration, t));
            duration += t.Full;
            return this;
        }

        public Sequence Join(Tween t)
        {
            DOTween.active.Remove(t);
            _items.Add((_lastAt, t));
            duration = Math.Max(duration, _lastAt + t.Full);
            return this;
        }

        internal override void Stop()
        {
            finished = true;
            foreach (var item in _items) item.tween.Stop();
        }
    }

    public static class DOTween
    {
        internal static readonly List<Tween> active = new List<Tween>();

        public static Sequence Sequence() => Add(new Sequence());

        public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            float start = 0f;
            return Make(null, duration, () => start = getter(), p => setter(start + (endValue - start) * p));
        }

        public static Tweener To(DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
        {
            Color start = default;
            return Make(null, duration, () => start = getter(), p => setter(Color.LerpUnclamped(start, endValue, p)));
        }

        /// <summary>Kills the running tweens whose target is targetOrId.</summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            // Only the target is compared, by reference; DOTween also matches tweens by the id set
            // on them.
            var found = active.Where(t => !t.finished && ReferenceEquals(t.target, targetOrId)).ToList();
            foreach (var t in found) t.Kill(complete);
            return found.Count;
        }

        internal static T Add<T>(T tween) where T : Tween
        {
            active.Add(tween);
            return tween;
        }

        internal static Tweener Make(object target, float duration, Action begin, Action<float> apply)
        {
            return Add(new Tweener { target = target, duration = duration, begin = begin, apply = apply });
        }

        internal static void Update(float dt)
        {
            foreach (var t in active.ToList())
            {
                if (t.finished) continue;
                try
                {
                    t.Advance(dt);
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError(e.ToString());
                    t.Stop();
                }
            }
            active.RemoveAll(t => t.finished);
        }

        internal static void Clear()
        {
            active.Clear();
        }
    }

    public static class DOVirtual
    {
        /// <summary>
        /// Runs in scaled time like every tween here; DOTween's DelayedCall ignores the time scale
        /// unless told otherwise.
        /// </summary>
        public static Tween DelayedCall(float delay, TweenCallback callback)
        {
            var t = DOTween.Make(null, 0f, null, null);
            t.delay = delay;
            t.onComplete = callback;
            return t;
        }
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween => t;

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            t.loops = loops == 0 ? 1 : loops;
            t.loopType = loopType;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            t.delay = delay;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }
    }

    public static class TweenExtensions
    {
        /// <summary>Stops the tween; with complete it first jumps to the end and runs OnComplete.</summary>
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t.finished) return;
            if (complete && !float.IsInfinity(t.Full))
            {
                t.Goto(t.Full);
                t.Complete();
            }
            t.Stop();
            DOTween.active.Remove(t);
        }

        /// <summary>Waits (in a coroutine) until the tween completes or is killed.</summary>
        public static YieldInstruction WaitForCompletion(this Tween t) => new TweenWait(t);

        private sealed class TweenWait : YieldInstruction
        {
            private readonly Tween _tween;

            internal TweenWait(Tween tween)
            {
                _tween = tween;
            }

            internal override bool KeepWaiting => !_tween.finished;
        }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 start = default;
            return DOTween.Make(target, duration, () => start = target.position, p => target.position = Vector3.LerpUnclamped(start, endValue, p));
        }

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 start = default;
            return DOTween.Make(target, duration, () => start = target.localScale, p => target.localScale = Vector3.LerpUnclamped(start, endValue, p));
        }

        public static Tweener DOScale(this Transform target, float endValue, float duration)
        {
            return target.DOScale(Vector3.one * endValue, duration);
        }

        public static Tweener DOLocalMoveX(this Transform target, float endValue, float duration)
        {
            float start = 0f;
            return DOTween.Make(target, duration, () => start = target.localPosition.x, p =>
            {
                var v = target.localPosition;
                v.x = start + (endValue - start) * p;
                target.localPosition = v;
            });
        }

        public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration)
        {
            float start = 0f;
            return DOTween.Make(target, duration, () => start = target.localPosition.y, p =>
            {
                var v = target.localPosition;
                v.y = start + (endValue - start) * p;
                target.localPosition = v;
            });
        }

        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            Vector3 start = default, change = default;
            return DOTween.Make(target, duration, () =>
            {
                start = target.localRotation.eulerAngles;
                change = Change(start, endValue, mode);
            }, p => target.localRotation = Quaternion.Euler(start + change * p));
        }

        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            Vector3 start = default, change = default;
            return DOTween.Make(target, duration, () =>
            {
                start = target.rotation.eulerAngles;
                change = Change(start, endValue, mode);
            }, p => target.rotation = Quaternion.Euler(start + change * p));
        }

        /// <summary>Fast turns the short way (each angle within ±180); FastBeyond360 turns the full amount.</summary>
        private static Vector3 Change(Vector3 start, Vector3 end, RotateMode mode)
        {
            if (mode == RotateMode.FastBeyond360) return end - start;
            return new Vector3(Wrap(end.x - start.x), Wrap(end.y - start.y), Wrap(end.z - start.z));
        }

        private static float Wrap(float angle)
        {
            angle %= 360f;
            if (angle > 180f) angle -= 360f;
            if (angle < -180f) angle += 360f;
            return angle;
        }

        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            Vector3 start = default;
            // elasticity is never used here, while DOTween uses it for how far the punch swings
            // back past the start.
            return DOTween.Make(target, duration, () => start = target.localScale,
                p => target.localScale = start + punch * (Mathf.Sin(p * Mathf.PI * Math.Max(1, vibrato)) * (1f - p)));
        }

        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            Vector3 start = default;
            // vibrato, randomness and snapping are ignored, and a new random x and y offset is
            // drawn each frame, unlike DOTween's shake, which uses them to set how often and how
            // widely it moves.
            return DOTween.Make(target, duration, () => start = target.localPosition, p =>
            {
                float power = p >= 1f ? 0f : strength * (fadeOut ? 1f - p : 1f);
                target.localPosition = start + new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f), 0f) * power;
            });
        }

        public static Tweener DOLocalJump(this Transform target, Vector3 endValue, float jumpPower, int numJumps, float duration, bool snapping = false)
        {
            Vector3 start = default;
            // snapping is ignored here; DOTween rounds the positions to whole values when it is
            // true.
            return DOTween.Make(target, duration, () => start = target.localPosition, p =>
            {
                float height = Math.Abs(Mathf.Sin(p * Mathf.PI * Math.Max(1, numJumps))) * jumpPower;
                target.localPosition = Vector3.LerpUnclamped(start, endValue, p) + new Vector3(0f, height, 0f);
            });
        }

        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            Vector2 start = default;
            // snapping is ignored here, where DOTween rounds the values to whole numbers.
            return DOTween.Make(target, duration, () => start = target.anchoredPosition,
                p => target.anchoredPosition = start + (endValue - start) * p);
        }

        public static Tweener DOFade(this CanvasGroup target, float endValue, float duration)
        {
            float start = 0f;
            return DOTween.Make(target, duration, () => start = target.alpha, p => target.alpha = start + (endValue - start) * p);
        }

        /// <summary>Fades an Image or a text.</summary>
        public static Tweener DOFade(this Graphic target, float endValue, float duration)
        {
            float start = 0f;
            return DOTween.Make(target, duration, () => start = target.color.a, p =>
            {
                var c = target.color;
                c.a = start + (endValue - start) * p;
                target.color = c;
            });
        }

        public static Tweener DOColor(this Graphic target, Color endValue, float duration)
        {
            Color start = default;
            return DOTween.Make(target, duration, () => start = target.color, p => target.color = Color.LerpUnclamped(start, endValue, p));
        }

        /// <summary>Kills the running tweens whose target is this component or its transform.</summary>
        public static int DOKill(this Component target, bool complete = false)
        {
            int count = DOTween.Kill(target, complete);
            if (!(target is Transform)) count += DOTween.Kill(target.transform, complete);
            return count;
        }
    }
}
