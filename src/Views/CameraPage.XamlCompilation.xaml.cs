using MobileClientV2.Services;
using MobileClientV2.Models;
using MobileClientV2.Views;
using System.Text.Json;

namespace MobileClientV2.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CameraPage : ContentPage
    {
    }
}
