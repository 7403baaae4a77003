/*
 * Names the numeric ReturnValue codes of device methods and formats them as readable text. The
 * codes are sparse, so a value that is not listed still converts but prints as a plain number.
 */
namespace Intel.Manageability.ErrorCodes
{
    /// <summary>
    /// Status codes that the device returns in a method's ReturnValue.
    /// </summary>
    public enum PT_STATUS : uint
    {
        /// <summary>
        /// Zero is the only success code; the WS-Management backends treat any other ReturnValue as
        /// a failure.
        /// </summary>
        PT_STATUS_SUCCESS = 0x0,
        PT_STATUS_INTERNAL_ERROR = 0x1,
        PT_STATUS_APPLICATION_NOT_REGISTERED = 0x8,
        PT_STATUS_INVALID_REGISTRATION_DATA = 0x9,
        PT_STATUS_APPLICATION_DOES_NOT_EXIST = 0xA,
        PT_STATUS_NOT_ENOUGH_STORAGE = 0xB,
        PT_STATUS_INVALID_NAME = 0xC,
        PT_STATUS_BLOCK_DOES_NOT_EXIST = 0xD,
        PT_STATUS_INVALID_BYTE_OFFSET = 0xE,
        PT_STATUS_INVALID_BYTE_COUNT = 0xF,
        PT_STATUS_NOT_PERMITTED = 0x10,
        PT_STATUS_NOT_OWNER = 0x11,
        PT_STATUS_BLOCK_LOCKED_BY_OTHER = 0x12,
        PT_STATUS_INVALID_GROUP_PERMISSIONS = 0x14,
        PT_STATUS_GROUP_DOES_NOT_EXIST = 0x15,
        PT_STATUS_INVALID_MEMBER_COUNT = 0x16,
        PT_STATUS_MAX_LIMIT_REACHED = 0x17,
        PT_STATUS_INVALID_PARAMETER = 0x24,
        PT_STATUS_FLASH_WRITE_LIMIT_EXCEEDED = 0x26,
        PT_STATUS_FILE_WRITE_INT_LIMIT_EXCEEDED = 0x27,
        PT_STATUS_INVALID_HANDLE = 0x2B,
        PT_STATUS_CLEAR_LOG_FROZEN = 0x2C,
        PT_STATUS_NOT_SUPPORTED = 0x802,
        PT_STATUS_FAILED = 0x803,
        PT_STATUS_DUPLICATE = 0x80A,
    }

    /// <summary>
    /// Readable text of a PT_STATUS.
    /// </summary>
    public static class StatusCodes
    {
        public static string ToString(PT_STATUS status)
        {
            // Example: PT_STATUS_DUPLICATE gives "PT_STATUS_DUPLICATE (0x80A)", and an unlisted
            // value 5 gives "5 (0x5)".
            return string.Format("{0} (0x{1:X})", status, (uint)status);
        }
    }
}
