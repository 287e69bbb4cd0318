/*
 * Checks the Linux update download and the user action it leads to. A local HttpListener on a
 * random port serves a short body for /client_2.0.deb and 404 for any other path.
 * LinuxVersionUpdateLogic downloads into the test client's data folder and reports state changes
 * through UpdateStateChanged. The completed result is passed to a UserActionLifeCycleLogic, which
 * should show it as a NewClientUpdateAction. A second test answers an update that is still
 * downloading and expects an error.
 */
using System.Net;
using Shared.Client.App.Platform;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction;
using Xunit;

namespace Shared.Tests.UserActions;

public class ClientUpdateTests
{
    [Fact]
    public void ADownloadedPackageIsOfferedAndAFailedDownloadReportsAnError()
    {
        using var listener = new HttpListener();
        // Random.Next excludes the upper bound, so the port falls in 20000 to 59999; a port
        // already in use makes Start throw.
        var port = Random.Shared.Next(20000, 60000);
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // Only the 2.0 package path gets 200 and a body. The 3.0 request later gets 404,
                // which produces the failed download.
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == "/client_2.0.deb" ? 200 : 404;
                if (context.Response.StatusCode == 200) context.Response.OutputStream.Write("!<arch>\ndebian-binary"u8);
                context.Response.Close();
            }
        });

        using var client = new ControllerClient();
        var settings = new SettingsManager(client.DataFolder);
        var updateLogic = new LinuxVersionUpdateLogic(settings, Path.Combine(client.DataFolder, "updates"));
        var results = new List<UpdateClientResult>();
        // The event may fire on another thread, so additions to the list are locked.
        updateLogic.UpdateStateChanged += result => { lock (results) results.Add(result); };

        updateLogic.TriggerVersionUpdate($"http://127.0.0.1:{port}/client_2.0.deb", forceUpdate: false);
        // Each trigger is expected to add two state changes. Here the second is Complete, and the
        // failing download later brings the count to four.
        ControllerClient.Eventually(() => results.Count == 2);
        Assert.Equal(UpdateClientState.Complete, results[1].State);
        Assert.True(updateLogic.HasPendingVersionUpdate());

        var actionCenter = new ActionCenter(new ShortcutHandler());
        using var lifeCycle = new UserActionLifeCycleLogic(actionCenter, null!, null!, null!);
        lifeCycle.Consume(new UpdateClientConsumable(results[1]));
        // The pending action holds the very result object it was built from.
        Assert.Same(results[1], Assert.IsType<NewClientUpdateAction>(actionCenter.GetPendingConsumerActions().Single()).Result);

        updateLogic.TriggerVersionUpdate($"http://127.0.0.1:{port}/client_3.0.deb", forceUpdate: false);
        ControllerClient.Eventually(() => results.Count == 4);
        Assert.Equal(UpdateClientState.Error, results[3].State);
    }

    [Fact]
    public void AnsweringAnUpdateStillDownloadingShowsAnError()
    {
        var actionCenter = new ActionCenter(new ShortcutHandler());
        using var lifeCycle = new UserActionLifeCycleLogic(actionCenter, null!, null!, null!);
        // A result still in the Downloading state. Responding to its action must end processing
        // and set an error message.
        lifeCycle.Consume(new UpdateClientConsumable(new UpdateClientResult(UpdateClientState.Downloading)));
        var action = Assert.IsType<NewClientUpdateAction>(actionCenter.GetPendingConsumerActions().Single());

        action.Respond();
        ControllerClient.Eventually(() => action.ErrorMessage != null && !action.Processing);
    }
}
