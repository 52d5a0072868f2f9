namespace SecurePdfViewer.Tests;

/// <summary>
/// One message-loop thread for every test that makes a control: Mono posts every WinForms await
/// continuation to the first thread that made a control, as the program's main thread does.
/// </summary>
internal static class UiThread
{
    private static readonly Lazy<Control> Marshaller = new(() =>
    {
        var created = new TaskCompletionSource<Control>();
        var thread = new Thread(() =>
        {
            var control = new Control();
            control.CreateControl();
            created.SetResult(control);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return created.Task.Result;
    });

    public static T Invoke<T>(Func<T> func)
    {
        return (T)Marshaller.Value.Invoke(func);
    }
}
