// Stand-in for the Unity API (UnityEngine.Video): a film shows nothing, but plays for its clip's length in game time and then says it has ended.
using System.Collections.Generic;

namespace UnityEngine.Video
{
    public class VideoClip : Object
    {
        // For the host, which has no other way to make one: a film of this many seconds and pixels.
        public VideoClip(string name, double length, uint width, uint height)
        {
            this.name = name;
            this.length = length;
            this.width = width;
            this.height = height;
        }

        public double length { get; }
        public uint width { get; }
        public uint height { get; }
    }

    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        // The players that are playing; each frame moves them on by the game time that passed.
        static readonly List<VideoPlayer> s_playing = new List<VideoPlayer>();
        static float s_clock;

        static VideoPlayer()
        {
            Engine.FrameStarting += Advance;
            Engine.Resetting += () => s_playing.Clear();
        }

        bool m_playing;

        public event EventHandler loopPointReached;
        public event ErrorEventHandler errorReceived;

        public VideoClip clip { get; set; }
        public RenderTexture targetTexture { get; set; }
        public bool isPrepared { get; private set; }
        public double time { get; set; }
        public double length => clip != null ? clip.length : 0.0;

        // Ready at once with a clip; without one there is nothing to show, which is reported as an error.
        public void Prepare()
        {
            isPrepared = clip != null;
            if (!isPrepared) errorReceived?.Invoke(this, "VideoPlayer cannot play: no clip is set.");
        }

        public void Play()
        {
            if (!isPrepared) Prepare();
            if (!isPrepared) return;
            if (s_playing.Count == 0) s_clock = Time.time;
            m_playing = true;
            if (!s_playing.Contains(this)) s_playing.Add(this);
        }

        public void Pause() => m_playing = false;

        public void Stop()
        {
            m_playing = false;
            isPrepared = false;
            time = 0.0;
        }

        // A film that reaches its end stops there and raises loopPointReached; one of no length ends on the first frame.
        static void Advance()
        {
            float step = Time.time - s_clock;
            s_clock = Time.time;
            if (step < 0f) step = 0f;
            foreach (var player in s_playing.ToArray())
            {
                if (player == null || !player.m_playing) { s_playing.Remove(player); continue; }
                if (!player.isActiveAndEnabled) continue;
                player.time += step;
                if (player.time < player.length) continue;
                player.time = player.length;
                player.m_playing = false;
                s_playing.Remove(player);
                player.loopPointReached?.Invoke(player);
            }
        }
    }
}
