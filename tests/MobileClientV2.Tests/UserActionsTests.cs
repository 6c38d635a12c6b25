using MobileClientV2.Models;
using MobileClientV2.Services;
using MobileClientV2.ViewModels;
using MobileClientV2.Views;

namespace MobileClientV2.Tests;

// User action rules through UserActionsViewModel and its page, against the VMS stand-in.
[Collection(VmsCollection.Name)]
public class UserActionsTests(RunningVms vms)
{
    [Fact]
    public async Task EnabledActionsOfReachableServersAreListedWithTheirServer()
    {
        var (config, api) = await TestApp.StartAsync();
        var office = vms.Server("Office");
        await config.AddServerAsync(office);
        // Stored as available but nothing listens there: its request fails and it is skipped.
        await config.AddServerAsync(new Server { Name = "Down", IP = "127.0.0.1", Port = 1, IsAvailable = true });
        // Stored as unavailable: not asked at all, or its actions would be listed twice.
        var old = vms.Server("Old");
        old.IsAvailable = false;
        await config.AddServerAsync(old);

        var vm = new UserActionsViewModel(new StatusBarService(), config, api, new ServerMonitorService());
        var page = new UserActionsPage(vm);
        await TestApp.Until(() => !vm.IsLoading);
        // The page's refresh: a load of its own after the one the view model started.
        vm.LoadUserActionsCommand.Execute(null);
        await TestApp.Until(() => !vm.IsLoading);

        Assert.Same(vm, page.BindingContext);
        Assert.Equal(["open-gate", "yard-lights"], vm.UserActions.Select(action => action.Id));
        Assert.All(vm.UserActions, action => Assert.Equal((office.ID, "Office"), (action.ServerID, action.ServerName)));
    }

    [Fact]
    public async Task AnActionRunsOnItsServerOneAtATime()
    {
        var (config, api) = await TestApp.StartAsync();
        var office = vms.Server("Office");
        await config.AddServerAsync(office);
        var vm = new UserActionsViewModel(new StatusBarService(), config, api, new ServerMonitorService());
        await TestApp.Until(() => !vm.IsLoading);
        var yardLights = vm.UserActions.Single(action => action.Id == "yard-lights");
        var logged = File.Exists(vms.ActionLog) ? File.ReadAllLines(vms.ActionLog).Length : 0;

        // A tap while another action runs is dropped before it reaches the server.
        vm.IsBusy = true;
        await ((CommunityToolkit.Mvvm.Input.IAsyncRelayCommand<UserAction>)vm.LaunchUserActionCommand).ExecuteAsync(yardLights);
        Assert.Equal(logged, File.Exists(vms.ActionLog) ? File.ReadAllLines(vms.ActionLog).Length : 0);

        Assert.True(await api.ExecuteUserActionAsync(office, yardLights));
        Assert.Contains("'yard-lights'", File.ReadAllLines(vms.ActionLog)[logged]);
        Assert.False(await api.ExecuteUserActionAsync(office, new UserAction { Id = "siren" }));
    }
}
