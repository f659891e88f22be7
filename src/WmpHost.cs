using System.Windows.Forms;

namespace CyriTia
{
    // Host for the WMP ActiveX control
    // WMP CLSID: {6bf52a52-394a-11d3-b153-00c04f79faa6}
    internal class WmpHost : AxHost
    {
        /// <summary>
        /// AxHost creates the ActiveX control from this CLSID string.
        /// </summary>
        public WmpHost() : base("6bf52a52-394a-11d3-b153-00c04f79faa6") { }

        /// <summary>
        /// Returns null until the control handle has been created.
        /// </summary>
        public dynamic Ocx => GetOcx();
    }
}
