using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Murmur;

/// <summary>Sign-in by email: the service mails a code, and the code signs this computer in.</summary>
internal sealed class SignInForm : Form
{
    readonly TextBox email = new() { Bounds = new Rectangle(20, 66, 300, 28) };
    readonly TextBox code = new() { Bounds = new Rectangle(20, 146, 300, 28), Enabled = false };
    readonly Button send = new() { Text = "Send code", Bounds = new Rectangle(330, 64, 110, 32) };
    readonly Button signIn = new() { Text = "Sign in", Bounds = new Rectangle(330, 144, 110, 32), Enabled = false };
    readonly Label message = new() { Bounds = new Rectangle(20, 190, 420, 44), ForeColor = Color.Firebrick };

    public bool SignedIn { get; private set; }

    public SignInForm()
    {
        Text = "Sign in to Murmur";
        Icon = Program.AppIcon;
        Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(460, 250);
        Controls.AddRange(new Control[]
        {
            new Label { Text = "Sign in with your email. Murmur sends you a code.", Bounds = new Rectangle(20, 14, 420, 24) },
            new Label { Text = "Email", Bounds = new Rectangle(20, 42, 300, 22) },
            email, send,
            new Label { Text = "Code from the email", Bounds = new Rectangle(20, 122, 300, 22) },
            code, signIn, message,
        });
        AcceptButton = send;
        send.Click += async (s, e) =>
        {
            if (email.Text.Trim().Length == 0) { Say("Please type your email."); return; }
            await Busy(async () =>
            {
                await Account.SendCode(email.Text.Trim());
                code.Enabled = signIn.Enabled = true;
                AcceptButton = signIn;
                code.Focus();
                Say("We sent a code to " + email.Text.Trim() + ".", Color.SeaGreen);
            });
        };
        signIn.Click += async (s, e) =>
        {
            if (code.Text.Trim().Length == 0) { Say("Please type the code from the email."); return; }
            await Busy(async () =>
            {
                var name = await Account.Verify(email.Text.Trim(), code.Text.Trim());
                if (name.Length > 0) Settings.Name = name;
                SignedIn = true;
                Close();
            });
        };
    }

    void Say(string text, Color? colour = null)
    {
        message.ForeColor = colour ?? Color.Firebrick;
        message.Text = text;
    }

    async System.Threading.Tasks.Task Busy(Func<System.Threading.Tasks.Task> job)
    {
        send.Enabled = false;
        var codeWasOn = signIn.Enabled;
        signIn.Enabled = false;
        UseWaitCursor = true;
        try { await job(); }
        catch (Exception ex) { Say(ex is FriendlyException ? ex.Message : "That didn't work. Please try again."); signIn.Enabled = codeWasOn; }
        finally { if (!IsDisposed) { UseWaitCursor = false; send.Enabled = true; } }
    }

    /// <summary>Opens a link in the default browser; a failure is only logged.</summary>
    public static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("open " + url + ": " + e.Message); }
    }
}
