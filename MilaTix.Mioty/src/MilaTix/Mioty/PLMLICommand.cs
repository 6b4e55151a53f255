namespace MilaTix.Mioty
{
    /// <summary>
    /// Apart from Unknown, each command comes as a triple of request, response and completion with
    /// consecutive values, e.g. Ping 4, PingResponse 5, PingComplete 6. A new command would take
    /// the next three values, starting at 16.
    /// </summary>
    public enum PLMLICommand
    {
        /// <summary>
        /// Zero is the default of an uninitialised value, so it marks a command that was never set.
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// This command allows the host system to connect to a miotyPLMLI modem.
        /// </summary>
        Connect = 1,

        /// <summary>
        /// This command is used as response to the connect command.
        /// </summary>
        ConnectResponse = 2,

        /// <summary>
        /// This command confirms the connection.
        /// </summary>
        ConnectComplete = 3,

        /// <summary>
        /// This command is used to perform a connection heartbeat check.
        /// </summary>
        Ping = 4,

        /// <summary>
        /// This command is used as response to the ping command.
        /// </summary>
        PingResponse = 5,

        /// <summary>
        /// This command confirms the ping command.
        /// </summary>
        PingComplete = 6,

        /// <summary>
        /// This command allows the request the status from the module.
        /// </summary>
        Status = 7,

        /// <summary>
        /// This command is used as response to the status command.
        /// </summary>
        StatusResponse = 8,

        /// <summary>
        /// This command confirms the status command.
        /// </summary>
        StatusComplete = 9,

        /// <summary>
        /// This command is used to send received miotyPL messages.
        /// </summary>
        Uplink = 10,

        /// <summary>
        /// This command is used as response to the uplink command.
        /// </summary>
        UplinkResponse = 11,

        /// <summary>
        /// This command confirms the uplink command.
        /// </summary>
        UplinkComplete = 12,

        /// <summary>
        /// This command is used send miotyPL messages.
        /// </summary>
        Downlink = 13,

        /// <summary>
        /// This command is used as response to the downlink command.
        /// </summary>
        DownlinkResponse = 14,

        /// <summary>
        /// This command confirms the downlink command.
        /// </summary>
        DownlinkComplete = 15,
    }
}
