/*
 * Fetches a device's state history from the server API as a list of typed records, blocking until
 * the HTTP response is read. A non-success status throws with the status code.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace EOLTester
{
    public static class Server
    {
        /// <summary>
        /// Created once in the static constructor and shared by every call, with the base address
        /// taken from the PDB settings.
        /// </summary>
        static readonly HttpClient _httpClient;
        static Server()
        {
            _httpClient = new HttpClient();
            _httpClient.BaseAddress = new Uri(PDB.Inst.ServerApiAddress);
        }

        public static List<DeviceStateDto> GetDeviceHistory(int deviceId)
        {
            // The relative query path is resolved against the client's base address. Reading
            // Result blocks the calling worker thread.
            var response = _httpClient.GetAsync(String.Format("getDeviceHistory?deviceId={0}", deviceId)).Result;
            if (!response.IsSuccessStatusCode)
            {
                throw new Exception(String.Format("HTTP request for {0} failed with code {1}", nameof(GetDeviceHistory), response.StatusCode));
            }
            var content = response.Content.ReadAsStringAsync().Result;
            return JsonConvert.DeserializeObject<List<DeviceStateDto>>(content);
        }
    }

    /// <summary>
    /// Public fields are filled by Json.NET by name. Nullable coordinates stay null when the server
    /// omits them.
    /// </summary>
    public class DeviceStateDto
    {
        public int deviceId;
        public string status;
        public int battery;
        public int temperature;
        public double? latitude;
        public double? longitude;
        public int signalStrength;
        public DateTime lastSeen;
    } 
}
