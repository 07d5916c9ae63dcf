using System;

namespace ZalraRia.Almanac.Display
{
    /// <summary>
    /// How each setting's current value compares with the value the reset button restores to,
    /// and with the value it had when the session began.
    /// </summary>
    public static class ChangeMarks
    {
        /// <summary>
        /// A value that differs from <paramref name="sessionBefore"/> is changed this session; otherwise one that
        /// differs from the reset target is modified.
        /// </summary>
        /// <param name="current">The value being edited: what is saved if saved now.</param>
        /// <param name="resetTarget">What reset restores.</param>
        /// <param name="sessionBefore">The value when the session began, or null when that was never recorded.</param>
        public static ChangeMark Of(string current, string resetTarget, string sessionBefore)
        {
            // A value edited this session reports ChangedThisSession even when it now equals the
            // reset target. A null sessionBefore skips the session test, so only the reset
            // comparison decides.
            if (sessionBefore != null && !string.Equals(sessionBefore, current, StringComparison.Ordinal))
            {
                return ChangeMark.ChangedThisSession;
            }
            if (!string.Equals(current, resetTarget, StringComparison.Ordinal))
            {
                return ChangeMark.Modified;
            }
            return ChangeMark.Default;
        }
    }
}
