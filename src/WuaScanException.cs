using System;

namespace dradaria.agent.module.PatchMonitoringModule
{
    /// <summary>
    /// The saved WUA error, thrown instead of using the saved scan that it makes untrustworthy.
    /// </summary>
    internal class WuaScanException : Exception
    {
        public WuaScanException(string savedWuaError) : base(savedWuaError)
        {
        }
    }
}
