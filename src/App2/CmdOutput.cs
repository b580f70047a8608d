using System.Diagnostics;

namespace App2
{
    /// <summary>
    /// A finished command and what it wrote.
    /// </summary>
    class CmdOutput
    {
        public Process Proc;
        public string StdOut;
        public string StdError;
    }
}
