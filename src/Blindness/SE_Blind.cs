namespace Winemaking.Features.Blindness
{
    /// <summary>The status effect of wine blindness. 'SetLevel' receives the duration in milliseconds
    /// as item level and the circle as skill level; a negative item level cancels the effect.</summary>
    internal sealed class SE_Blind : StatusEffect
    {
        /// <summary>
        /// A stable hash, so every client computes the same value for the name.
        /// </summary>
        public static readonly int Hash = Blindness.SEName.GetStableHashCode();

        /// <summary>Counter of applications; a new value restarts the on-screen message.</summary>
        public int m_applyStamp;
        /// <summary>Set when the effect was cancelled: hidden and expired.</summary>
        public bool m_cancelled;
        /// <summary>Visible circle as a fraction of the short screen side.</summary>
        public float m_circle = Blindness.DefaultCircle;
        private static int s_stamp;

        public bool IsActive => !m_cancelled && m_ttl > 0f && m_time < m_ttl;

        /// <summary>'itemLevel' = duration in milliseconds, 'skillLevel' = circle; non-positive values
        /// keep the current ones. A negative item level cancels the effect.</summary>
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            if (itemLevel < 0)
            {
                Cancel();
                return;
            }
            // Milliseconds back to seconds, e.g. 60000 becomes 60 s, clamped to 0.1..120.
            if (itemLevel > 0) m_ttl = Blindness.ClampSeconds(itemLevel / 1000f);
            if (skillLevel > 0f) m_circle = Blindness.ClampCircle(skillLevel);
            m_cancelled = false;
            m_hidden = false;
            // The counter is static, so every application of any blindness gets a new stamp.
            m_applyStamp = ++s_stamp;
        }

        private void Cancel()
        {
            m_cancelled = true;
            m_hidden = true;
            // The time is pushed past the ttl, so IsActive is false even if the cancelled flag
            // were ignored.
            m_time = m_ttl + 1f;
        }
    }
}
