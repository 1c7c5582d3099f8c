// Stand-in for the task-dialog library that the compatibility dialog derives from: it keeps the
// check state of each item of each dialog.
using System;
using System.Collections.Generic;

internal struct CXTaskDialog { }

internal partial class Module1
{
    internal static readonly Dictionary<(IntPtr Dialog, int Item), int> s_taskDialogItemStates = new Dictionary<(IntPtr, int), int>();

    internal static unsafe void TaskDialogSetItemState(CXTaskDialog* dialog, int itemId, int state)
    {
        s_taskDialogItemStates[((IntPtr)dialog, itemId)] = state;
    }
}
