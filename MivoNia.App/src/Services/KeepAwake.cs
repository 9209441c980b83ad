using System.Runtime.InteropServices;
namespace MivoNia.App.Services;
// Не даёт системе и экрану уснуть, пока удержание включено; false снимает удержание.
internal sealed class KeepAwake
{
    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;
    public bool IsActive { get; private set; }
    // true, когда флаг реально изменился.
    public bool Set(bool needed)
    {
        // A repeated value makes no system call.
        if (needed == IsActive) return false;
        IsActive = needed;
        // EsContinuous alone clears the earlier system and display requirements.
        SetThreadExecutionState(needed ? EsContinuous | EsSystemRequired | EsDisplayRequired : EsContinuous);
        return true;
    }
}
