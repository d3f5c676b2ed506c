using System;
using System.Drawing;
using Forms = System.Windows.Forms;

namespace GalteRo.App;

/// <summary>
/// Иконка в трее с меню «Включить/Выключить VPN» и «Открыть».
/// </summary>
public static class Tray
{
    public static Forms.NotifyIcon? Icon { get; private set; }

    private static Forms.ToolStripMenuItem? _toggle;

    //Создаёт иконку с меню: переключение VPN и открытие главного окна
    public static void Init(Action toggle, Action show)
    {
        // Repeated Init calls keep the first icon and its callbacks.
        if (Icon != null) return;
        var menu = new Forms.ContextMenuStrip();
        _toggle = new Forms.ToolStripMenuItem(L.T("Включить VPN"), null, (_, _) => toggle());
        menu.Items.Add(_toggle);
        menu.Items.Add(new Forms.ToolStripMenuItem(L.T("Открыть DraneNia"), null, (_, _) => show()));
        Icon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath ?? "") ?? SystemIcons.Application,
            Text = L.T("DraneNia · выключен"), Visible = true, ContextMenuStrip = menu,
        };
        Icon.DoubleClick += (_, _) => show();
    }

    //Обновление при статусе выключен или включен иконки
    public static void Update(bool connected)
    {
        if (Icon == null) return;
        Icon.Text = connected ? L.T("DraneNia · включён") : L.T("DraneNia · выключен");
        // The toggle label names the action the next click performs, the opposite of the current
        // state.
        if (_toggle != null) _toggle.Text = connected ? L.T("Выключить VPN") : L.T("Включить VPN");
    }

    //Убирает иконку из трея
    public static void Dispose()
    {
        if (Icon == null) return;
        Icon.Visible = false;
        Icon.Dispose();
        // Clearing Icon makes later Update calls no-ops and lets Init create a fresh icon.
        Icon = null;
    }
}
