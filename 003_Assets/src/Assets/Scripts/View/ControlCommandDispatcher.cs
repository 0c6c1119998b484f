/*
 * Holds one replaceable handler for raw control lines. TryDispatch returns false when no handler
 * is set; otherwise it passes the line on and returns true.
 */
using System;

namespace DecipheringMaster.View
{
    public static class ControlCommandDispatcher
    {
        public static Action<string> Handler { get; set; }

        public static bool TryDispatch(string line)
        {
            if (Handler == null)
            {
                return false;
            }

            Handler(line);
            return true;
        }
    }
}
