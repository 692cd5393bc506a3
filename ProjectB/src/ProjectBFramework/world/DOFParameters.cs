/*
 * Keeps a depth-of-field flag and focus range that callers ease a fraction at a time.
 */
using Microsoft.Xna.Framework;

namespace ProjectB
{
    /// <summary>
    /// Depth-of-field focus range, eased toward its targets.
    /// </summary>
    public class DOFParameters
    {
        public bool DOFEnabled;
        public float DOFNear;
        public float DOFFar;

        public void LerpDOF(bool enabled, float near, float far, float amount)
        {
            // The flag switches at once; near easing from 10 toward 20 with amount 0.25 gives
            // 12.5.
            amount = MathUtil.Saturate(amount);
            DOFEnabled = enabled;
            DOFNear = MathHelper.Lerp(DOFNear, near, amount);
            DOFFar = MathHelper.Lerp(DOFFar, far, amount);
        }
    }
}
