/*
 * Exception for vCenter plugin errors that carries a platform error code; the message-only
 * constructor defaults that code to VCenterPluginFailed.
 */
using System;
using LanroLia.Common.Data.Model.Platform;

namespace MiveRel.vCenter.Utils {
  public class VCenterException : Exception {
    public readonly ErrorModel.ErrorCodeEnum ErrorCode;

    public VCenterException(ErrorModel.ErrorCodeEnum code, string message)
      : base(message) {
      ErrorCode = code;
    }

    public VCenterException(string message)
      : base(message) {
      ErrorCode = ErrorModel.ErrorCodeEnum.VCenterPluginFailed;
    }

    /// <summary>
    /// Example: message "Login failed" with the default code gives "Login failed,
    /// ErrCode:'VCenterPluginFailed'".
    /// </summary>
    public string ToLogMessage() =>
      $"{Message}, ErrCode:'{ErrorCode}'";
  }
}
