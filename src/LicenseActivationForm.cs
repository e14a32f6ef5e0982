using System.Diagnostics;

namespace WorshipMaker;

/// <summary>
/// Starts a trial, opens the purchase page or checks a purchase with the licensing service. The
/// result is OK only once a call has stored a valid licence on this device.
/// </summary>
public sealed class LicenseActivationForm : Form
{
    private readonly bool _openPurchase;
    private readonly Label _messageLabel = new();
    private readonly Button _startTrialButton = new();
    private readonly Button _purchaseButton = new();
    private readonly Button _checkPurchaseButton = new();
    private readonly Button _cancelButton = new();

    public LicenseActivationForm(bool trialExpired, bool openPurchase)
    {
        _openPurchase = openPurchase;
        Text = "Worship Maker License";
        BackColor = Form1.AppBackground;
        ForeColor = Form1.GoldLight;
        Font = new Font("Georgia", 10F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 260);
        Padding = new Padding(18);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, BackColor = Form1.DarkPanel, Padding = new Padding(14) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(layout);

        layout.Controls.Add(new Label
        {
            Text = trialExpired ? "YOUR LICENSE HAS EXPIRED" : "ACTIVATE WORSHIP MAKER",
            AutoSize = true,
            Font = new Font("Georgia", 12F, FontStyle.Bold),
            ForeColor = Form1.GoldLight,
            Margin = new Padding(0, 0, 0, 10)
        });

        _messageLabel.Dock = DockStyle.Fill;
        _messageLabel.ForeColor = Form1.TextMuted;
        _messageLabel.Text = trialExpired
            ? "Purchase a subscription to keep using preview, AI timing, and video export on this device."
            : "Start the 30-day trial, or purchase a subscription for this device.";
        layout.Controls.Add(_messageLabel);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        layout.Controls.Add(buttons);
        // The panel flows right to left, so the first button added sits rightmost: Cancel ends up
        // on the right and Start Trial on the left.
        Form1.AddDialogButton(buttons, _cancelButton, "Cancel", Form1.Secondary, (_, _) => DialogResult = DialogResult.Cancel);
        Form1.AddDialogButton(buttons, _checkPurchaseButton, "I Have Purchased", Form1.Secondary, async (_, _) => await RunAsync(LicenseService.RefreshPaidSubscriptionAsync));
        Form1.AddDialogButton(buttons, _purchaseButton, "Purchase", Form1.Primary, (_, _) => OpenPurchasePage());
        Form1.AddDialogButton(buttons, _startTrialButton, "Start Trial", Form1.Primary, async (_, _) => await RunAsync(LicenseService.StartOrRefreshTrialAsync));
        // An expired licence can only be renewed by purchase, so the trial button is hidden.
        _startTrialButton.Visible = !trialExpired;
        // Escape and the close box give Cancel.
        CancelButton = _cancelButton;
    }

    /// <summary>
    /// Opening the page only once the form is shown lets the message label report whether the
    /// browser could be started.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        if (_openPurchase)
        {
            OpenPurchasePage();
        }
    }

    private void OpenPurchasePage()
    {
        try
        {
            Process.Start(new ProcessStartInfo(LicenseService.PurchaseUrl) { UseShellExecute = true });
            _messageLabel.Text = "The purchase page was opened in your browser. Once the purchase is complete, choose I Have Purchased.";
        }
        catch (Exception exception)
        {
            _messageLabel.Text = $"The purchase page could not be opened ({exception.Message}). Open {LicenseService.PurchaseUrl} in your browser.";
        }
    }

    /// <summary>
    /// Buttons stay disabled while the call runs, so a second request cannot start. They come back
    /// in the finally even if the call throws. Setting DialogResult to OK closes the dialog.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task<LicenseValidationResult>> call)
    {
        SetButtonsEnabled(false);
        _messageLabel.Text = "Contacting the licensing service...";
        try
        {
            // No cancellation is passed, and Cancel is disabled until the call ends.
            var result = await call(CancellationToken.None);
            _messageLabel.Text = result.Message;
            // A valid answer alone is not enough. The stored licence file must also exist and be
            // unexpired, or the dialog stays open showing the service's message.
            if (result.Valid && LicenseService.HasValidLocalLicense())
            {
                DialogResult = DialogResult.OK;
            }
        }
        finally
        {
            SetButtonsEnabled(true);
        }
    }

    private void SetButtonsEnabled(bool enabled)
    {
        _startTrialButton.Enabled = enabled;
        _purchaseButton.Enabled = enabled;
        _checkPurchaseButton.Enabled = enabled;
        _cancelButton.Enabled = enabled;
    }
}
