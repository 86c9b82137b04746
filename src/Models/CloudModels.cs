using System.Collections.Generic;

namespace ShortcutToolkit.Models
{
    /// <summary>The platform's reply envelope: success, data, and error { code, message } on failure.</summary>
    public class ApiResponse<T>
    {
        public bool success { get; set; }
        public T data { get; set; }
        public ApiError error { get; set; }
    }

    public class ApiError
    {
        public string code { get; set; }
        public string message { get; set; }
    }

    public class ServerCheckResponse
    {
        public int data_version { get; set; }
        public int server_count { get; set; }
        public bool has_data { get; set; }
    }

    public class ServerPullResponse
    {
        public bool has_data { get; set; }
        public int server_count { get; set; }
        public int data_version { get; set; }
        public string encrypted_data { get; set; }
        /// <summary>Plain rows of the list (id, name, host, port, …) kept by the platform beside the encrypted data.</summary>
        public object server_info { get; set; }
    }

    public class ServerPushRequest
    {
        public string encrypted_data { get; set; }
        public int data_version { get; set; }
        public int server_count { get; set; }
        public string device_info { get; set; }
        public List<object> server_info { get; set; }
    }

    public class ServerPushResponse
    {
        public int data_version { get; set; }
    }
}
