/*
 * Lists, inspects, stops and starts local Windows services. ListAll queries WMI for every service
 * and, if that query fails, falls back to the service control manager with empty descriptions;
 * either way the results are sorted by display name, then name. The existence and status checks
 * turn any failure into false or null, while Stop and Start let control errors and timeouts reach
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;

namespace FileRelay.Client.Services
{
    public sealed class WindowsServiceInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string State { get; set; }

        public override string ToString()
        {
            // Shown as "display name (name)" when a display name exists, otherwise just the name.
            if (!string.IsNullOrEmpty(DisplayName)) return $"{DisplayName} ({Name})";
            return Name;
        }
    }

    /// <summary>
    /// Contrôle Windows Service local via System.ServiceProcess.ServiceController.
    /// Requiert un process élevé (admin) pour Stop/Start.
    /// </summary>
    public static class WindowsServiceHelper
    {
        public static bool CurrentProcessCanManageServices()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    // Checks membership in the local Administrators role for the current identity;
                    // any failure is reported as false rather than thrown.
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        public static List<WindowsServiceInfo> ListAll()
        {
            var result = new List<WindowsServiceInfo>();
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Name, DisplayName, Description, State FROM Win32_Service"))
                using (var collection = searcher.Get())
                {
                    foreach (ManagementObject mo in collection)
                    {
                        try
                        {
                            result.Add(new WindowsServiceInfo
                            {
                                Name = mo["Name"] as string ?? string.Empty,
                                DisplayName = mo["DisplayName"] as string ?? string.Empty,
                                Description = mo["Description"] as string ?? string.Empty,
                                State = mo["State"] as string ?? string.Empty
                            });
                        }
                        finally
                        {
                            // Each WMI object is disposed even when reading one of its properties
                            // throws.
                            mo.Dispose();
                        }
                    }
                }
            }
            catch
            {
                // Partial WMI results are discarded, so the list never mixes both sources.
                result.Clear();
                foreach (var svc in ServiceController.GetServices())
                {
                    result.Add(new WindowsServiceInfo
                    {
                        Name = svc.ServiceName,
                        DisplayName = svc.DisplayName,
                        Description = string.Empty,
                        State = svc.Status.ToString()
                    });
                }
            }
            // Sorting ignores case; services with equal display names are ordered by service name.
            return result
                .OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static bool ServiceExists(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName)) return false;
            try
            {
                using (var svc = new ServiceController(serviceName))
                {
                    // Reading Status forces a lookup, which throws for an unknown service; any
                    // failure, access errors included, gives false.
                    var st = svc.Status; // throw si inexistant
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static ServiceControllerStatus? GetStatus(string serviceName)
        {
            // The service is opened twice, once to check and once to read; a service removed in
            // between still gives null through the catch.
            if (!ServiceExists(serviceName)) return null;
            try
            {
                using (var svc = new ServiceController(serviceName))
                    return svc.Status;
            }
            catch
            {
                return null;
            }
        }

        public static void Stop(string serviceName, TimeSpan timeout)
        {
            using (var svc = new ServiceController(serviceName))
            {
                // A service that is already stopped or stopping gets no new stop request; the call
                // only waits up to timeout.
                if (svc.Status == ServiceControllerStatus.Stopped ||
                    svc.Status == ServiceControllerStatus.StopPending)
                {
                    svc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                    return;
                }
                if (!svc.CanStop)
                    throw new InvalidOperationException(
                        $"Le service '{serviceName}' refuse l'arrêt (CanStop = false).");
                svc.Stop();
                // WaitForStatus throws System.ServiceProcess.TimeoutException if Stopped is not
                // reached within timeout.
                svc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
        }

        public static void Start(string serviceName, TimeSpan timeout)
        {
            using (var svc = new ServiceController(serviceName))
            {
                // Mirrors Stop: a running or starting service is only waited on; otherwise Start
                // is issued and the call waits up to timeout, throwing if Running is not reached.
                if (svc.Status == ServiceControllerStatus.Running ||
                    svc.Status == ServiceControllerStatus.StartPending)
                {
                    svc.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    return;
                }
                svc.Start();
                svc.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
        }
    }
}
