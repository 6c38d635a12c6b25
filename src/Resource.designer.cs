using _Microsoft.Android.Resource.Designer;

namespace MobileClientV2;

public class Resource : ResourceConstant { }
