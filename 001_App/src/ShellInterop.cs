using System.Runtime.InteropServices;

/// <summary>The taskbar button's progress state (TBPFLAG).</summary>
internal enum TaskbarProgressState
{
    NoProgress = 0,
    Indeterminate = 1,
    Normal = 2,
    Error = 4,
    Paused = 8,
}

/// <summary>The shell's taskbar list object (CLSID_TaskbarList).</summary>
[ComImport]
[Guid("56FDF344-FD6D-11d0-958A-006097C9A090")]
[ClassInterface(ClassInterfaceType.None)]
internal class TaskbarList
{
}

/// <summary>The attribute the recordings library's selectors carry.</summary>
[System.AttributeUsage(System.AttributeTargets.All)]
internal sealed class ArrayDataAttribute : System.Attribute
{
    public ArrayDataAttribute(byte[] data)
    {
    }
}
