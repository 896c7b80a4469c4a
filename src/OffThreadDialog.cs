namespace DalriRix.Agent;

// Runs a modal picker dialog on a fresh background STA thread and hands the
// picked result back through a task, so the caller is not blocked.
internal static class OffThreadDialog
{
    public static Task<string> PickAsync(Func<string> showDialogAndPick)
    {
        // Continuations run asynchronously so awaiting code does not resume on the dialog thread.
        var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                completion.SetResult(showDialogAndPick());
            }
            catch (Exception ex)
            {
                completion.SetException(ex);
            }
        })
        {
            // A background thread does not keep the process alive if the dialog is still open at
            // exit.
            IsBackground = true
        };
        // STA must be set before Start, since Windows Forms dialogs need it.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return completion.Task;
    }
}
