/*
 * Hosts every SetupWindow on one shared STA thread that runs a WinForms message loop for the whole
 * test run. A Window shows its form through Invoke, waits for Shown and then for the layout to be
 * enabled again. Click, Type, Text and Line run on that thread and reach private controls by
 * reflection, and Click waits until its action finishes.
 */
using System.Reflection;
using System.Windows.Forms;
using T2medServer;

/// <summary>A SetupWindow on the one UI thread of the tests, driven through its buttons as a person would.</summary>
internal sealed class Window : IDisposable
{
    private static readonly Control Ui = StartUi();
    private readonly SetupWindow form;

    private static Control StartUi()
    {
        Control? ui = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            ui = new Control();
            // Reading Handle creates the handle on this thread, which Invoke from the test threads
            // needs.
            _ = ui.Handle;
            ready.Set();
            // Application.Run without a form keeps the loop running, and the background thread
            // does not hold the process open.
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return ui!;
    }

    public Window()
    {
        var shown = new ManualResetEventSlim();
        form = (SetupWindow)Ui.Invoke(new Func<SetupWindow>(() =>
        {
            var created = new SetupWindow();
            created.Shown += (_, _) => shown.Set();
            created.Show();
            return created;
        }));
        Assert.True(shown.Wait(TimeSpan.FromSeconds(60)), "the window did not show");
        Idle();
    }

    private T On<T>(Func<T> action) => (T)form.Invoke(action);

    private object Field(string name) => typeof(SetupWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form)!;

    /// <summary>Waits until the action that disabled the window has finished.</summary>
    private void Idle()
    {
        var layout = (Control)Field("layout");
        // The window disables layout while an action runs. This loop polls every 100 ms and gives
        // up after 90 seconds.
        for (var waited = 0; !On(() => layout.Enabled); waited += 100)
        {
            Assert.True(waited < 90_000, "the action did not finish");
            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Lists every control below parent, depth first. Click uses it with Single, which fails when
    /// no button, or more than one, carries the text.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public void Click(string text)
    {
        On(() =>
        {
            ((Button)All(form).Single(c => c is Button && c.Text == text)).PerformClick();
            return 0;
        });
        Idle();
    }

    public void Type(string field, string text) => On(() => ((Control)Field(field)).Text = text);

    public string Text(string field) => On(() => ((Control)Field(field)).Text);

    /// <summary>The text of a status line, such as "notice" or "serviceStatus".</summary>
    public string Line(string field) => On(() => ((Control)Field(field)).Controls[1].Text);

    public void Dispose() => On(() => { form.Close(); return 0; });
}
