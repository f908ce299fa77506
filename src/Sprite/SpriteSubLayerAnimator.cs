/*
 * Plays frame animations for one sublayer by swapping the sprite on its SpriteRenderer. Nothing
 * advances unless Tick is called. Each Tick adds deltaTime times the animation rate times the
 * current frame's rate to a timer, and shows the next frame once the timer reaches 1. After the
 * last frame, LOOP restarts, STOP halts, and any other playMode is taken as the name of the
 * animation to play next. Trigger and completion callbacks fire only when signals are allowed.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using Color = UnityEngine.Color;

namespace ModManagement.Sprite
{
    public class SpriteSubLayerAnimator : IDisposable
    {
        public Action OnAnimationComplete;
        public Action<string> OnTrigger;

        private readonly SpriteRenderer _spriteRenderer;
        private readonly bool _allowSignals;
        private readonly Dictionary<string, Animation> _animations;

        private Animation _currentAnimation;
        private bool _isPlaying;

        private int _currentFrame;
        private float _timer;
        private float _currentFrameRate = 1.0f;

        public SpriteSubLayerAnimator(SpriteRenderer spriteRenderer, IEnumerable<Animation> animations, bool allowSignals)
        {
            _spriteRenderer = spriteRenderer;
            _allowSignals = allowSignals;
            // Duplicate animation names make ToDictionary throw, and an empty sequence makes First
            // throw, so at least one uniquely named animation is required. Playback starts on the
            // dictionary's first entry.
            _animations = animations.ToDictionary(animation => animation.name, animation => animation);

            Play(_animations.First().Value.name);
        }

        public bool IsPlaying => _isPlaying;

        public float Alpha
        {
            get => _spriteRenderer.color.a;

            // The whole colour is reassigned because color returns a copy; the existing RGB
            // channels are kept.
            set => _spriteRenderer.color = new Color(_spriteRenderer.color.r, _spriteRenderer.color.g, _spriteRenderer.color.b, value);
        }

        public bool Has(string name)
        {
            return _animations.ContainsKey(name);
        }

        public void Play(string name)
        {
            if (!Has(name))
            {
                return;
            }

            // Playing the current animation again does not restart it, and Play() without a name
            // resumes without resetting the frame.
            if (_currentAnimation.name == name)
            {
                return;
            }

            _currentAnimation = _animations[name];
            ShowFrame(0);

            _isPlaying = true;
        }

        public void Play()
        {
            _isPlaying = true;
        }

        public void Stop()
        {
            _isPlaying = false;
        }
        
        public void Tick()
        {
            if (!_isPlaying)
            {
                return;
            }

            // With rate 2 and frame rate 5 the timer gains 10 per second, so at 60 ticks per
            // second a frame lasts about 6 ticks. Any overshoot past 1 is dropped when ShowFrame
            // resets the timer.
            _timer += Time.deltaTime * _currentAnimation.rate * _currentFrameRate;

            if (_timer >= 1)
            {
                ShowFrame(_currentFrame + 1);
            }
        }

        private void ShowFrame(int index)
        { 
            _currentFrame = index;

            if (_currentFrame >= _currentAnimation.frames.Length)
            {
                switch (_currentAnimation.playMode)
                {
                    case "LOOP": _currentFrame = 0; break;
                    case "STOP": SignalComplete(); Stop(); return;
                    // If the named animation is missing or is this one, Play returns at once, no
                    // frame is shown and playback stays stopped.
                    default: SignalComplete(); Stop(); Play(_currentAnimation.playMode); return;
                }
            }

            var frame = _currentAnimation.frames[_currentFrame];

            _currentFrameRate = frame.rate;
            _spriteRenderer.sprite = frame.sprite;

            if (_allowSignals && !string.IsNullOrEmpty(frame.trigger))
            {
                OnTrigger?.Invoke(frame.trigger);
            }

            _timer = 0f;
        }

        private void SignalComplete()
        {
            if (!_allowSignals)
            {
                return;
            }

            OnAnimationComplete?.Invoke();
        }

        public void Dispose()
        {
            OnTrigger = null;
            _spriteRenderer.sprite = null;
            _animations.Clear();
        }
    }
}
