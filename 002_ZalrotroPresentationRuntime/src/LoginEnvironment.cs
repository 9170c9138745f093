using System;
using System.Collections.Generic;

namespace Zalrotro.Presentation.Runtime
{
    // The side-effecting parts of the login exchange behind seams so tests
    // can drive the whole exchange without a browser or a foreground window.
    public sealed class LoginEnvironment
    {
        /// <summary>
        /// Each field can be replaced by tests; the defaults act on the real platform.
        /// </summary>
        public Action<string> OpenBrowser = url => UnityEngine.Application.OpenURL(url);
        public Action RaiseWindow = WindowRaiser.Raise;
        public TimeSpan BrowserTimeout = LoopbackListener.DefaultTimeout;
        public Func<LoginProvider, System.Collections.Generic.IReadOnlyList<int>> PortsFor =
            LoopbackListener.PortsFor;
    }
}
