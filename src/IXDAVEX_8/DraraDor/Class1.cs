using System.Windows.Forms;

using DPUruNet;
using DPCtlUruNet;

namespace DraraDor
{
    public delegate void OnChangeHandler();
}
