// Stand-in for SHDocVw (the Windows shell's open folder windows, not here): there are no shell
// windows, so it enumerates none.
using System.Collections;

namespace SHDocVw
{
    public class InternetExplorer
    {
        public string FullName { get; }
        public int HWND { get; }
        public string LocationURL { get; }
    }

    public class ShellWindows : IEnumerable
    {
        public IEnumerator GetEnumerator()
        {
            yield break;
        }
    }
}
