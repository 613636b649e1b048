using System.Windows.Forms;

/// <summary>
/// Окно обоев: без рамки и кнопок, показывается без активации — нажатие на
/// иконку рабочего стола благодаря этому доходит до иконки, а не до нас.
/// </summary>
internal sealed class WallForm : Form
{
    // не активируемся при показе (NOACTIVATE уже в CreateParams)
    protected override bool ShowWithoutActivation { get { return true; } }

    protected override void WndProc(ref Message m)
    {
        // Hotkeys registered on this window are handed to Program by id and not passed on to the
        // base handler.
        if (m.Msg == Native.WM_HOTKEY) { Program.OnHotkey((int)m.WParam); return; }
        base.WndProc(ref m);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var p = base.CreateParams;
            p.ExStyle |= Native.WS_EX_NOACTIVATE | Native.WS_EX_TOOLWINDOW;   // не светится в Alt+Tab/панели задач — ведь это фон
            return p;
        }
    }
}
