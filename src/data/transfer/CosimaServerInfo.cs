/*
 * Holds the kernel and project version strings that a server reports, both optional.
 */
using System.Net.Http;
using System.Text.Json;
using log4net;

namespace Launcher.data.transfer
{
    class CosimaServerInfo
    {
        public string? KernelVersion { get; set; }
        public string? ProjectVersion { get; set; }
    }
}
