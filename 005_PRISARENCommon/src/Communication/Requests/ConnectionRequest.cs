namespace PRISAREN.Common.Communication.Requests
{
    /// <summary>
    /// درخواست اتصال به پایگاه داده
    /// </summary>
    public class ConnectionRequest : RequestBase
    {
        /// <summary>
        /// نام کاربر
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// کلمه عبور
        /// </summary>
        public string Password { get; set; }
        /// <summary>
        /// نام پایگاه داده
        /// </summary>
        public string DatabaseName { get; set; }
        /// <summary>
        ///  نام کامپیوتر
        /// </summary>
        public string HostName { get; set; }
        /// <summary>
        /// نام نرم افزار
        /// </summary>
        public string ApplicationName { get; set; }
    }
}
