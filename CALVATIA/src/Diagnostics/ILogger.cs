namespace CALVATIA.Diagnostics
{
    /// <summary>
    /// 로그 인터페이스
    /// </summary>
    public interface ILogger
    {
        /// <summary>
        /// 집중점검 종료
        /// </summary>
        void Stop(string Id, string ServiceName, string ProductName, string ProductVersion, string SerialCode, bool Registered, string ClassName, string MemberName, bool Interrupted, double Elapsed);
        /// <summary>
        /// 집중점검 시작
        /// </summary>
        void Start(string Id, string ServiceName, string ProductName, string ProductVersion, string SerialCode, bool Registered, string ClassName, string MemberName);
        /// <summary>
        /// 정보 로그
        /// </summary>
        void Info(string Id, string ServiceName, string ProductName, string ProductVersion, string SerialCode, bool Registered, string ClassName, string MemberName, string Message);

        /// <summary>
        /// 오류 로그
        /// </summary>
        void Error(string Id, string ServiceName, string ProductName, string ProductVersion, string SerialCode, bool Registered, string ClassName, string MemberName, string Message, string ExTypeName, string ExMessage, string ExStackTrace);

        /// <summary>
        /// 경고 로그
        /// </summary>
        void Warning(string Id, string ServiceName, string ProductName, string ProductVersion, string SerialCode, bool Registered, string ClassName, string MemberName, string Message);
    }
}
