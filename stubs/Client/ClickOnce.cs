// Stand-in for System.Deployment.Application (ClickOnce), which Mono ships empty:
// reports the running version and never an update.
using System;
using System.Reflection;

namespace System.Deployment.Application
{
    public class UpdateCheckInfo
    {
        public Version AvailableVersion { get; internal set; }
    }

    public class ApplicationDeployment
    {
        public static ApplicationDeployment CurrentDeployment { get; } = new ApplicationDeployment();

        public Version CurrentVersion { get; } = Assembly.GetEntryAssembly()?.GetName().Version;

        public UpdateCheckInfo CheckForDetailedUpdate() { return new UpdateCheckInfo { AvailableVersion = CurrentVersion }; }

        public bool CheckForUpdate() { return false; }

        public bool Update() { return false; }
    }
}
