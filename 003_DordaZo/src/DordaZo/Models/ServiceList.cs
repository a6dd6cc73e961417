
/*
 * Holds one service's name, display name and status text.
 */
namespace DordaZo.Models;

public class ServiceList
{
    public string ServiceName { get; set; }
    public string ServiceDisplayName { get; set; }
    public string ServiceStatus { get; set; }
    /// <summary>
    /// Arguments run name, display name, status.
    /// </summary>
    public ServiceList(string serviceName, string dserviceDisplayName, string serviceStatus)
    {
        ServiceName = serviceName;
        ServiceStatus = serviceStatus;
        ServiceDisplayName = dserviceDisplayName;
    }
}
