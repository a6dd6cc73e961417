/*
 * Declares the four transfer states as an enum, each tagged with the upper-case name the Protocol
 * Buffers schema uses, so reflection can map between the two spellings.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace GRPCSpringbootService {

  #region Enums
  /// <summary>
  /// Enum representing transfer statuses.
  /// </summary>
  public enum TransferStatus {
    /// <summary>
    /// Pending is zero, the protobuf default, so a message with no status set reads as Pending.
    /// </summary>
    [pbr::OriginalName("PENDING")] Pending = 0,
    [pbr::OriginalName("IN_PROGRESS")] InProgress = 1,
    [pbr::OriginalName("SUCCESS")] Success = 2,
    [pbr::OriginalName("FAILED")] Failed = 3,
  }

  #endregion

}

#endregion Designer generated code
