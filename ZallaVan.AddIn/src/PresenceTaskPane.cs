using System.Drawing;
using System.Windows.Forms;
using ZallaVan.Protocol;
using Excel = Microsoft.Office.Interop.Excel;

namespace ZallaVan.AddIn;

/// <summary>
/// A small tool window on Excel's main thread that lists who else is editing the workbook, with a
/// button to dismiss it. Created on first show; every call must come from the main thread.
/// </summary>
public sealed class PresenceTaskPane : IDisposable
{
    private readonly Action _onDismiss;
    private Form? _form;
    private Label? _title;
    private ListBox? _peers;

    public PresenceTaskPane(Action onDismiss)
    {
        _onDismiss = onDismiss;
    }

    /// <summary>Shows the peers of <paramref name="workbook"/>, or hides the pane when <paramref name="show"/> is false.</summary>
    public void Update(Excel.Workbook workbook, IReadOnlyList<ActiveEditor> peers, bool show)
    {
        if (!show)
        {
            _form?.Hide();
            return;
        }

        var form = _form ?? Create();
        _title!.Text = "Also editing " + workbook.Name + ":";
        _peers!.BeginUpdate();
        _peers.Items.Clear();
        foreach (var peer in peers)
        {
            _peers.Items.Add(peer.UserName);
        }

        _peers.EndUpdate();
        if (!form.Visible)
        {
            form.Show();
        }
    }

    /// <summary>Hides the pane while its workbook is closed and reopened; the next Update shows it again.</summary>
    public void Detach()
    {
        _form?.Hide();
    }

    public void Dispose()
    {
        // Dispose alone: Close would go through FormClosing and count as the user's dismissal.
        _form?.Dispose();
        _form = null;
    }

    private Form Create()
    {
        _title = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
        _peers = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        var dismiss = new Button { Dock = DockStyle.Bottom, Text = "Dismiss" };
        dismiss.Click += (_, _) =>
        {
            _form?.Hide();
            _onDismiss();
        };

        _form = new Form
        {
            Text = "ZallaVan",
            FormBorderStyle = FormBorderStyle.SizableToolWindow,
            ShowInTaskbar = false,
            TopMost = true,
            StartPosition = FormStartPosition.Manual,
            Size = new Size(240, 200),
            Location = new Point(Screen.PrimaryScreen.WorkingArea.Right - 260, Screen.PrimaryScreen.WorkingArea.Top + 120),
        };
        _form.Controls.Add(_peers);
        _form.Controls.Add(_title);
        _form.Controls.Add(dismiss);
        // Closing the window is a dismissal too: it hides instead, so the pane can show again.
        _form.FormClosing += (_, e) =>
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                _form.Hide();
                _onDismiss();
            }
        };
        return _form;
    }
}
