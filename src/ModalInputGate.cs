/*
 * Tracks whether a menu is open and whether input stays blocked. After Close, Tick ends blocking
 * only once no input has been held for the previous frame and the current one.
 */
namespace QuietBadges;

internal sealed class ModalInputGate
{
    private int _lastBusyFrame;

    public bool IsOpen { get; private set; }

    public bool Blocking { get; private set; }

    public void Open()
    {
        IsOpen = true;
        Blocking = true;
    }

    public void Close(int frame)
    {
        IsOpen = false;
        _lastBusyFrame = frame;
    }

    public bool Tick(int frame, bool inputHeld)
    {
        if (!Blocking || IsOpen)
        {
            return false;
        }
        if (inputHeld)
        {
            _lastBusyFrame = frame;
            return false;
        }
        // Close at frame 100 with no keys held keeps blocking at 101 and releases at 102.
        if (frame <= _lastBusyFrame + 1)
        {
            return false;
        }
        Blocking = false;
        return true;
    }

    public void Reset()
    {
        IsOpen = false;
        Blocking = false;
    }
}
