/*
 * Keeps an action code for each of six drag gestures and three clicks, read from and written back
 * to the settings object. Assign keeps each nonzero code unique within its array and clears
 * overlapping bindings in the other array. Resolve turns the pressed buttons and modifiers into a
 * drag action.
 */
namespace PrineNia.Settings;

public sealed class MouseBindings
{
    public int[] Drag { get; } = new int[6];
    public int[] Click { get; } = new int[3];

    public static MouseBindings Read(PrineNiaSettings s)
    {
        var bindings = new MouseBindings();
        int[] drag = { s.GetPrefMouseDragLeft(), s.GetPrefMouseDragRight(), s.GetPrefMouseDragMid(),
            s.GetPrefMouseDragLR(), s.GetPrefMouseDragShiftR(), s.GetPrefMouseDragCtrlR() };
        int[] click = { s.GetPrefMouseClickLeft(), s.GetPrefMouseClickRight(), s.GetPrefMouseClickMid() };
        for (int i = 0; i < drag.Length; i++)
            bindings.Drag[i] = drag[i] is >= 0 and <= 7 && (i < 4 || drag[i] != 4) ? drag[i] : 0;
        for (int i = 0; i < click.Length; i++)
            bindings.Click[i] = click[i] is >= 0 and <= 7 ? click[i] : 0;
        return bindings;
    }

    public void Assign(bool drag, int index, int action)
    {
        var values = drag ? Drag : Click;
        values[index] = action;
        if (action == 0) return;
        // Example: with Click {2,0,3}, Assign(false,1,2) gives Click {0,2,3} and also clears
        // Drag[1].
        for (int i = 0; i < values.Length; i++) if (i != index && values[i] == action) values[i] = 0;
        if (drag)
        {
            // A drag on one button clears that button's click. Left+right clears both the left and
            // right clicks, while slots 4 and 5 clear no click.
            if (index < 3) Click[index] = 0;
            if (index == 3) Click[0] = Click[1] = 0;
        }
        else Drag[index] = 0;
    }

    public void Write(PrineNiaSettings s)
    {
        s.SetPrefMouseDragLeft(Drag[0]); s.SetPrefMouseDragRight(Drag[1]); s.SetPrefMouseDragMid(Drag[2]);
        s.SetPrefMouseDragLR(Drag[3]); s.SetPrefMouseDragShiftR(Drag[4]); s.SetPrefMouseDragCtrlR(Drag[5]);
        s.SetPrefMouseClickLeft(Click[0]); s.SetPrefMouseClickRight(Click[1]); s.SetPrefMouseClickMid(Click[2]);
    }

    public MouseDragAction Resolve(int button, bool left, bool right, bool shift, bool control)
    {
        // Check for left+right both pressed first
        if (left && right && Drag[3] != 0) return (MouseDragAction)Drag[3];
        // Check for shift or control modifier
        if (button == 1 && shift != control) return (MouseDragAction)Drag[shift ? 4 : 5];
        // Button 0, 1 or 2 indexes Drag directly. Example: button 1 with Shift and Ctrl both held
        // gives Drag[1].
        return (MouseDragAction)Drag[button];
    }
}
