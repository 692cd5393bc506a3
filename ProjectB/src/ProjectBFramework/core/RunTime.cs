using System;
using System.Diagnostics;

namespace ProjectB
{
    /// <summary>
    /// Game clock (frame/game time) plus a world clock synchronised between peers (DateTime ticks).
    /// </summary>
    public class RunTime
    {
        /// <summary>Length of one weather cycle in seconds.</summary>
        public static double WeatherCycle = 3600.0;
        /// <summary>Speed of the world clock relative to real time.</summary>
        public static double TimeScale = 1.0;
        /// <summary>Seconds a time-lapse towards a new sync time takes.</summary>
        public static double LapseSeconds = 3.0;

        private const double SiderealDay = 86164.1;
        private const double MoonDays = 27.321661;
        private const double YearDays = 365.24;

        public float FrameTime;
        public float RealFrameTime;
        public float GameTime;
        public float ScaledGameTime;
        public int GameTicks;

        private readonly Stopwatch m_clock = Stopwatch.StartNew();
        private long m_syncBase;
        private long m_syncSetAt;
        private long m_current;
        private bool m_syncStarted;
        private bool m_animating;
        private double m_lapseRate;
        private double m_animatingSpeed;

        public RunTime()
        {
            m_syncBase = DateTime.Now.Ticks;
            m_syncSetAt = 0;
            m_current = m_syncBase;
        }

        public void Update(Microsoft.Xna.Framework.GameTime gt, float maxElapse, bool started)
        {
            float elapsed = (float)gt.ElapsedGameTime.TotalSeconds;
            RealFrameTime = elapsed;
            // Clamping keeps a long stall from becoming one huge step. A 0.5 s frame with
            // maxElapse 0.1 advances 0.1, while RealFrameTime keeps 0.5.
            FrameTime = Math.Min(elapsed, maxElapse);
            GameTime += FrameTime;
            ScaledGameTime += FrameTime;
            GameTicks++;
            // With animate false, the world time snaps to the sync time every frame.
            UpdateSync(FrameTime, false);
        }

        /// <summary>Sets the frame time only; the caller advances GameTime itself.</summary>
        public void Update(float dt)
        {
            FrameTime = dt;
            RealFrameTime = dt;
            GameTicks++;
        }

        private long ClockTicks
        {
            // Stopwatch time, so changes to the system clock do not move the sync time.
            get { return (long)(m_clock.Elapsed.TotalSeconds * TimeSpan.TicksPerSecond); }
        }

        /// <summary>Sets the synchronised "now" (DateTime ticks); it keeps running from there.</summary>
        public void SetSyncTime(long ticks)
        {
            m_syncBase = ticks;
            // Records the local clock when the time is set; TargetTicks adds the time elapsed
            // since then.
            m_syncSetAt = ClockTicks;
        }

        /// <summary>Shifts the synchronised time to the given ticks.</summary>
        public void EditSyncTime(long ticks)
        {
            SetSyncTime(ticks);
        }

        private long TargetTicks
        {
            get { return m_syncBase + (ClockTicks - m_syncSetAt); }
        }

        /// <summary>The synchronised current time shared by all peers.</summary>
        public DateTime HostTime
        {
            // Clamped into DateTime's valid tick range, which the constructor would otherwise
            // reject with an exception.
            get { return new DateTime(Math.Max(0L, Math.Min(TargetTicks, DateTime.MaxValue.Ticks))); }
        }

        public bool Animating
        {
            get { return m_animating; }
        }

        /// <summary>Signed time-lapse rate in days per second.</summary>
        public double AnimatingSpeed
        {
            get { return m_animatingSpeed; }
        }

        /// <summary>Moves the displayed world time toward the sync time, snapping or time-lapsing.</summary>
        public void UpdateSync(float dt, bool animate)
        {
            long target = TargetTicks;
            long gap = target - m_current;
            // Snaps on the first call, when animation is not requested, or when less than a minute
            // apart.
            if (!animate || !m_syncStarted || Math.Abs(gap) < TimeSpan.TicksPerMinute)
            {
                m_syncStarted = true;
                m_current = target;
                m_animating = false;
                m_animatingSpeed = 0;
                return;
            }
            if (!m_animating || Math.Abs(gap) >= TimeSpan.TicksPerDay)
            {
                // Integer division truncates toward zero, so whole days are skipped and the
                // remaining gap keeps its sign and is under a day. Being 2.5 days behind skips 2
                // days, then lapses 0.5 day over LapseSeconds.
                m_current += gap / TimeSpan.TicksPerDay * TimeSpan.TicksPerDay;
                gap = target - m_current;
                // The rate is fixed when a lapse starts, so the remaining gap takes LapseSeconds
                // even if frame times vary.
                m_lapseRate = Math.Abs((double)gap) / LapseSeconds;
                m_animating = true;
            }
            double step = m_lapseRate * dt;
            // A step that would reach or pass the target snaps to it instead of overshooting.
            if (step >= Math.Abs((double)gap))
            {
                m_current = target;
                m_animating = false;
                m_animatingSpeed = 0;
                return;
            }
            m_current += (long)(Math.Sign(gap) * step);
            // Ticks per second divided by ticks per day gives days per second: 0.5 day over 3 s is
            // about 0.167.
            m_animatingSpeed = Math.Sign(gap) * m_lapseRate / TimeSpan.TicksPerDay;
        }

        private static double Frac(double v)
        {
            // Floor-based, so negative inputs still land in [0, 1).
            return v - Math.Floor(v);
        }

        private double Seconds
        {
            // TimeScale speeds up every cycle derived below.
            get { return (double)m_current / TimeSpan.TicksPerSecond * TimeScale; }
        }

        /// <summary>Fraction of the sidereal day, 0..1.</summary>
        public double DayTimeUnit
        {
            get { return Frac(Seconds / SiderealDay); }
        }

        public int DayHourUnit
        {
            // Ranges over 0..23.
            get { return (int)(DayTimeUnit * 24); }
        }

        public double MoonTimeUnit
        {
            get { return Frac(Seconds / 86400.0 / MoonDays); }
        }

        public double YearTimeUnit
        {
            get { return Frac(Seconds / 86400.0 / YearDays); }
        }

        public double WeatherTimeUnit
        {
            get { return Frac(Seconds / WeatherCycle); }
        }

        /// <summary>Synchronised seconds wrapped to one day.</summary>
        public double SyncWeatherTime
        {
            get
            {
                double s = Seconds % 86400.0;
                return s < 0 ? s + 86400.0 : s;
            }
        }
    }
}
