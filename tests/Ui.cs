using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Runs each test body on one Windows Forms thread and answers the modal windows that the
/// program's handlers open: a queued answer first, otherwise the first button of a message box
/// and «Usar esta pestaña» in the tab picker. Every message box text is kept in Seen.
/// </summary>
internal static class Ui
{
    public static readonly Queue<Action<Form>> Answers = new Queue<Action<Form>>();
    public static readonly List<string> Seen = new List<string>();
    static SynchronizationContext context;
    static readonly HashSet<Form> answered = new HashSet<Form>();
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

    static void Start()
    {
        if (context != null) return;
        var ready = new ManualResetEvent(false);
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            context = SynchronizationContext.Current;
            var timer = new System.Windows.Forms.Timer { Interval = 150 };
            timer.Tick += delegate { AnswerOpenDialogs(); };
            timer.Start();
            ready.Set();
            Application.Run();
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        ready.WaitOne();
    }

    public static void Run(Func<Task> body, int seconds = 60)
    {
        lock (Answers) Start();
        var done = new TaskCompletionSource<bool>();
        context.Post(async delegate
        {
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        if (!done.Task.Wait(seconds * 1000)) throw new TimeoutException("The test body did not finish in " + seconds + " s.");
    }

    public static void Run(Action body) { Run(() => { body(); return Task.CompletedTask; }); }

    /// <summary>Waits on the UI thread, letting handlers and dialogs run, until the condition holds.</summary>
    public static async Task Until(Func<bool> condition, int seconds, string what)
    {
        for (int waited = 0; !condition(); waited += 100)
        {
            if (waited > seconds * 1000) throw new TimeoutException("Still waiting for: " + what);
            await Task.Delay(100);
        }
    }

    public static void Press(DialogResult result) { Answers.Enqueue(form => form.DialogResult = result); }

    /// <summary>Types the path into the next file dialog and presses Open or Save.</summary>
    public static void File(string path)
    {
        Answers.Enqueue(form =>
        {
            object dialog = form.GetType().GetField("owner", Any).GetValue(form);
            ((ComboBox)Field(dialog, "fileNameComboBox")).Text = path;
            ((Button)Field(dialog, "openSaveButton")).PerformClick();
        });
    }

    static void AnswerOpenDialogs()
    {
        foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
        {
            if (!form.Visible || !form.Modal || answered.Contains(form)) continue;
            answered.Add(form);
            if (form.GetType().Name == "MessageBoxForm") Seen.Add((string)Field(form, "msgbox_text"));
            Action<Form> answer = Answers.Count > 0 ? Answers.Dequeue() : null;
            form.BeginInvoke((Action)delegate
            {
                if (answer != null) answer(form);
                else if (form.GetType().Name == "MessageBoxForm") ((Button[])Field(form, "buttons"))[0].PerformClick();
                else form.DialogResult = DialogResult.OK;
            });
        }
    }

    public static object Field(object owner, string name)
    {
        for (Type type = owner.GetType(); type != null; type = type.BaseType)
        {
            FieldInfo field = type.GetField(name, Any);
            if (field != null) return field.GetValue(owner);
        }
        throw new MissingFieldException(owner.GetType().Name, name);
    }

    public static object Call(object owner, string name, params object[] args)
    {
        return owner.GetType().GetMethod(name, Any).Invoke(owner, args);
    }

    /// <summary>Clicks the button of the form whose text is the given one, as a user would.</summary>
    public static void Click(Control root, string text)
    {
        Button button = FindButton(root, text);
        if (button == null) throw new InvalidOperationException("No button: " + text);
        button.PerformClick();
    }

    static Button FindButton(Control root, string text)
    {
        foreach (Control child in root.Controls)
        {
            if (child is Button && child.Text == text) return (Button)child;
            Button found = FindButton(child, text);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Opens the main window as Main does after the licence, and waits until it has fallen back to
    /// its Windows Forms view (WebView2 has no runtime here).
    /// </summary>
    public static async Task<MusicApp> OpenMain()
    {
        Seen.Clear();
        MusicApp app = (MusicApp)Activator.CreateInstance(typeof(MusicApp), true);
        app.Show();
        await Until(() => Seen.Exists(m => m.Contains("vista de respaldo")) && !Application.OpenForms.Cast<Form>().Any(f => f.Modal && f.Visible), 30, "fallback view");
        return app;
    }
}
