/*
 * Launches a Windows Forms front end that takes an action from the command line (default open) and
 * finds the active install folder named in current.txt beside the executable. It then runs that
 * folder's bundled node.exe on launcher.mjs with the action. Run hands node a fresh temp path
 * through --message-file and prefers that file's text as the message, falling back to captured
 * standard output. The port action makes two runs: a captured "port" run shows the current value,
 * and after the dialog a "port <value>" run applies it. A missing or unreadable install leads to
 * Incomplete, which exits with 1.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

internal static class AgentHubStarter
{
    private const string Title = "AgentHub";

    [STAThread]
    private static int Main(string[] args)
    {
        string root = Path.GetDirectoryName(Application.ExecutablePath);
        string action = args.Length > 0 ? args[0].ToLowerInvariant() : "open";
        // An unknown action exits with 2, kept apart from the 1 that Incomplete returns.
        if (action != "open" && action != "start" && action != "guide" && action != "stop" && action != "port")
        {
            Warn("AgentHub: unknown action \"" + action + "\". Use open, start, guide, stop or port.");
            return 2;
        }

        string current = "";
        string pointer = Path.Combine(root, "current.txt");
        try
        {
            if (File.Exists(pointer))
            {
                string[] lines = File.ReadAllLines(pointer);
                if (lines.Length > 0) current = lines[0].Trim();
            }
        }
        catch (Exception)
        {
            return Incomplete(root);
        }
        // The pointer must start with versions\ and contain no "..", e.g. "versions\2" passes
        // while "..\x" or "other\x" is treated as an incomplete install.
        if (current == "" || current.Contains("..") || !current.ToLowerInvariant().StartsWith("versions\\")) return Incomplete(root);

        string version = Path.Combine(root, current);
        string node = Path.Combine(version, "node", "node.exe");
        string launcher = Path.Combine(version, "launcher", "launcher.mjs");
        if (!File.Exists(node) || !File.Exists(launcher)) return Incomplete(root);

        string message;
        int code;
        if (action == "port")
        {
            string now;
            // If the query fails, the dialog opens with an empty field and no current value in its
            // note.
            if (Run(root, node, launcher, "port", true, out now) != 0) now = "";
            string chosen = AskPort(now.Trim());
            // Null covers both a cancelled dialog and refused input, so neither counts as an
            // error.
            if (chosen == null) return 0;
            code = Run(root, node, launcher, "port " + chosen, false, out message);
            // A negative code means node could not be started at all.
            if (code < 0) return Incomplete(root);
            // The port result is shown even on success, with the icon chosen by the exit code.
            if (message.Length > 0)
            {
                MessageBox.Show(message, Title, MessageBoxButtons.OK,
                    code == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
            return code;
        }

        code = Run(root, node, launcher, action, false, out message);
        if (code < 0) return Incomplete(root);
        // The other actions stay silent on success and only show a message when node exits
        // nonzero.
        if (code != 0 && message.Length > 0) Warn(message);
        return code;
    }

    /// <summary>
    /// Returns node's exit code, or -1 when the process cannot be started.
    /// </summary>
    private static int Run(string root, string node, string launcher, string args, bool capture, out string text)
    {
        text = "";
        string file = Path.Combine(
            Path.GetTempPath(),
            "agenthub-" + Guid.NewGuid().ToString("N") + ".txt");
        ProcessStartInfo start = new ProcessStartInfo();
        start.FileName = node;
        start.Arguments = Quote(launcher) + " " + args
            + " --message-file " + Quote(file);
        start.WorkingDirectory = root;
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        start.RedirectStandardOutput = capture;

        int code;
        string output;
        try
        {
            using (Process proc = Process.Start(start))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child while this process waits.
                output = capture ? proc.StandardOutput.ReadToEnd() : "";
                proc.WaitForExit();
                code = proc.ExitCode;
            }
        }
        catch (Exception)
        {
            return -1;
        }

        // Failures reading or deleting the message file are ignored, and the text then comes from
        // standard output instead.
        try
        {
            if (File.Exists(file))
            {
                text = File.ReadAllText(file).Trim();
                File.Delete(file);
            }
        }
        catch (Exception)
        {
        }

        // When capture is off, output is empty, so text also stays empty if no file was written.
        if (text.Length == 0) text = output.Trim();
        return code;
    }

    /// <summary>
    /// Returns null on cancel or refused input, "automatic" for an empty field, and otherwise the
    /// trimmed text.
    /// </summary>
    private static string AskPort(string now)
    {
        Form box = new Form();
        box.Text = "Change AgentHub's port";
        box.FormBorderStyle = FormBorderStyle.FixedDialog;
        box.StartPosition = FormStartPosition.CenterScreen;
        box.MinimizeBox = false;
        box.MaximizeBox = false;
        box.ClientSize = new Size(460, 210);

        Label note = new Label();
        note.Text = "AgentHub answers on this computer at a port"
            + (now.Length > 0 ? ", now " + now : "")
            + ". Choose another when a different program needs this one."
            + " Type a port from 1025 to 65535, such as 8788, or automatic"
            + " for 8787 or the next free one.\r\n\r\nAgentHub restarts on"
            + " the new port. Then update what kept the old address: the"
            + " agent on this computer (in AgentHub, Machines, Connect this"
            + " computer), the Chrome extension's hub address, and your"
            + " bookmarks.";
        note.SetBounds(12, 10, 436, 120);

        TextBox field = new TextBox();
        field.Text = now;
        field.SetBounds(12, 136, 200, 24);
        field.AccessibleName = "Port";

        Button ok = new Button();
        ok.Text = "Change port";
        ok.DialogResult = DialogResult.OK;
        ok.SetBounds(256, 172, 100, 28);
        Button cancel = new Button();
        cancel.Text = "Cancel";
        cancel.DialogResult = DialogResult.Cancel;
        cancel.SetBounds(362, 172, 86, 28);

        box.Controls.AddRange(new Control[] { note, field, ok, cancel });
        box.AcceptButton = ok;
        box.CancelButton = cancel;
        if (box.ShowDialog() != DialogResult.OK) return null;

        string typed = field.Text.Trim();
        foreach (char c in typed)
        {
            // Only ASCII letters and digits pass, so "8788" and "automatic" are accepted while "80
            // 80" or "é" are refused. The number range is not checked here.
            if (!char.IsLetterOrDigit(c) || c > 'z') return Refuse(typed);
        }
        return typed.Length > 0 ? typed : "automatic";
    }

    /// <summary>
    /// Returns null, which Main treats the same as a cancel and exits with 0.
    /// </summary>
    private static string Refuse(string typed)
    {
        Warn("\"" + typed + "\" is not a port. Type a whole number from 1025"
            + " to 65535, such as 8788, or automatic.");
        return null;
    }

    /// <summary>
    /// Wrapping in quotes keeps a path that contains spaces as one argument to node.
    /// </summary>
    private static string Quote(string path)
    {
        return "\"" + path + "\"";
    }

    private static int Incomplete(string root)
    {
        Warn("AgentHub's files are incomplete in " + root
            + ". Run the AgentHub installer again; your data is kept.");
        return 1;
    }

    private static void Warn(string text)
    {
        MessageBox.Show(text, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }
}
