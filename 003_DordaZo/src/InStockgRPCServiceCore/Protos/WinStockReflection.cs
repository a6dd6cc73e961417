/*
 * Builds, once per process, the protobuf file descriptor for the message classes listed in it, and
 * exposes it through Descriptor. The static constructor decodes an embedded base64 string holding
 * a serialized descriptor. It pairs that descriptor with a table giving each CLR message type, its
 * parser and its property names, and passes both to FromGeneratedCode. The result is cached in a
 * private static field. MessageInfo builds each row of that table. Callers only read Descriptor,
 * and the CLR's static initialization ensures the constructor has finished before any read.
 */
using Google.Protobuf;
using Google.Protobuf.Reflection;
using System;

namespace InStockgRPCServiceCore.Protos
{
    public static class WinStockReflection
    {
        /// <summary>
        /// Set exactly once, inside the static constructor, and never reassigned afterwards.
        /// </summary>
        private static FileDescriptor descriptor;

        /// <summary>
        /// Reading this first runs the static constructor, so callers never see the field
        /// unassigned, and each call returns the same instance.
        /// </summary>
        public static FileDescriptor Descriptor
        {
            get
            {
                return descriptor;
            }
        }

        static WinStockReflection()
        {
            // The pieces are joined into one string before decoding. If any piece is altered so
            // the whole is no longer valid base64, Convert.FromBase64String throws
            // FormatException. The type initializer then fails, and every later use of this class
            // throws TypeInitializationException.
            byte[] descriptorData = Convert.FromBase64String(string.Concat(
                "ChVQcm90b3MvV2luU3RvY2sucHJvdG8SD1dpbnN0b2Nrc2VydmljZSIfCgtQ",
                "aW5nUmVxdWVzdBIQCghkZXZpY2VJZBgBIAEoCSIgCgxQaW5nUmVzcG9uc2US",
                "EAoIcmVzcG9uc2UYASABKAkiSQoNRGV2aWNlUmVxdWVzdBIQCghkZXZpY2VJ",
                "ZBgBIAEoCRISCgpkZXZpY2VHVUlEGAIgASgJEhIKCmFwcFZlcnNpb24YAyAB",
                "KAkifgoMQXV0aFJlc3BvbnNlEhIKCmRldmljZU5hbWUYASABKAkSEAoIaXNB",
                "Y3RpdmUYAiABKAgSFAoMaXNBdXRob3Jpc2VkGAMgASgIEg0KBWlzTmV3GAQg",
                "ASgIEhMKC2lzRHVwbGljYXRlGAUgASgIEg4KBnJlYXNvbhgGIAEoCSJ6CgpT",
                "eW5jRGV0YWlsEhAKCGRldmljZUlkGAEgASgJEhAKCGZpbGVOYW1lGAIgASgJ",
                "EhAKCHN5bmNUeXBlGAMgASgJEhAKCHJvd0NvdW50GAQgASgFEhAKCGZpbGVT",
                "aXplGAUgASgFEhIKCmRldmljZUdVSUQYBiABKAkiHAoMU3luY1Jlc3BvbnNl",
                "EgwKBGRvbmUYASABKAgiSwoPU2V0dGluZ3NSZXF1ZXN0EhAKCGRldmljZUlk",
                "GAEgASgJEhIKCmRldmljZUdVSUQYAiABKAkSEgoKYXBwVmVyc2lvbhgDIAEo",
                "CSJqChBTZXR0aW5nc1Jlc3BvbnNlEhEKCWlwQWRkcmVzcxgBIAEoCRIPCgdt",
                "c2dQb3J0GAIgASgJEhAKCGF1dGhQb3J0GAMgASgJEhAKCGRhdGFQb3J0GAQg",
                "ASgJEg4KBmZ0UG9ydBgFIAEoCSI3Cg9GaWxlSW5mb1JlcXVlc3QSEAoIZGV2",
                "aWNlSWQYASABKAkSEgoKZGV2aWNlR1VJRBgCIAEoCSI6ChBGaWxlSW5mb1Jl",
                "c3BvbnNlEg8KB2RhdGFYTUwYASABKAkSFQoNZmlsZUF0dHJpYlhNTBgCIAEo",
                "CSI2Cg5BcHBJbmZvUmVxdWVzdBIQCghkZXZpY2VJZBgBIAEoCRISCgpkZXZp",
                "Y2VHVUlEGAIgASgJIiIKD0FwcEluZm9SZXNwb25zZRIPCgdkYXRhWE1MGAEg",
                "ASgJIk4KEUFwcFNldHRpbmdSZXF1ZXN0EhAKCGRldmljZUlkGAEgASgJEhMK",
                "C1NldHRpbmdUeXBlGAIgASgJEhIKCmRldmljZUdVSUQYAyABKAkiJQoSQXBw",
                "U2V0dGluZ1Jlc3BvbnNlEg8KB2RhdGFYTUwYASABKAkiXwoQUGF0Y2hJbmZv",
                "UmVxdWVzdBIQCghkZXZpY2VJZBgBIAEoCRIRCgltb2RlbE5hbWUYAiABKAkS",
                "EgoKYW5kcm9pZFZlchgDIAEoCRISCgpkZXZpY2VHVUlEGAQgASgJIiQKEVBh",
                "dGNoSW5mb1Jlc3BvbnNlEg8KB2RhdGFYTUwYASABKAkiYgoTU2NoZWR1bGVU",
                "YXNrUmVxdWVzdBIQCghkZXZpY2VJZBgBIAEoCRIRCgltb2RlbE5hbWUYAiAB",
                "KAkSEgoKYW5kcm9pZFZlchgDIAEoCRISCgpkZXZpY2VHVUlEGAQgASgJIicK",
                "FFNjaGVkdWxlVGFza1Jlc3BvbnNlEg8KB2RhdGFYTUwYASABKAkygQYKD1dp",
                "blN0b2NrU2VydmljZRJDCgRQaW5nEhwuV2luc3RvY2tzZXJ2aWNlLlBpbmdS",
                "ZXF1ZXN0Gh0uV2luc3RvY2tzZXJ2aWNlLlBpbmdSZXNwb25zZRJMCgtBdXRo",
                "UmVxdWVzdBIeLldpbnN0b2Nrc2VydmljZS5EZXZpY2VSZXF1ZXN0Gh0uV2lu",
                "c3RvY2tzZXJ2aWNlLkF1dGhSZXNwb25zZRJLCg1Mb2dTeW5jRGV0YWlsEhsu",
                "V2luc3RvY2tzZXJ2aWNlLlN5bmNEZXRhaWwaHS5XaW5zdG9ja3NlcnZpY2Uu",
                "U3luY1Jlc3BvbnNlElYKD1NlcnZpY2VTZXR0aW5ncxIgLldpbnN0b2Nrc2Vy",
                "dmljZS5TZXR0aW5nc1JlcXVlc3QaIS5XaW5zdG9ja3NlcnZpY2UuU2V0dGlu",
                "Z3NSZXNwb25zZRJTCgxHZXRGaWxlc0luZm8SIC5XaW5zdG9ja3NlcnZpY2Uu",
                "RmlsZUluZm9SZXF1ZXN0GiEuV2luc3RvY2tzZXJ2aWNlLkZpbGVJbmZvUmVz",
                "cG9uc2USTwoKR2V0QXBwSW5mbxIfLldpbnN0b2Nrc2VydmljZS5BcHBJbmZv",
                "UmVxdWVzdBogLldpbnN0b2Nrc2VydmljZS5BcHBJbmZvUmVzcG9uc2USWQoO",
                "R2V0QXBwU2V0dGluZ3MSIi5XaW5zdG9ja3NlcnZpY2UuQXBwU2V0dGluZ1Jl",
                "cXVlc3QaIy5XaW5zdG9ja3NlcnZpY2UuQXBwU2V0dGluZ1Jlc3BvbnNlElUK",
                "DEdldFBhdGNoSW5mbxIhLldpbnN0b2Nrc2VydmljZS5QYXRjaEluZm9SZXF1",
                "ZXN0GiIuV2luc3RvY2tzZXJ2aWNlLlBhdGNoSW5mb1Jlc3BvbnNlEl4KD0dl",
                "dFNjaGVkdWxlVGFzaxIkLldpbnN0b2Nrc2VydmljZS5TY2hlZHVsZVRhc2tS",
                "ZXF1ZXN0GiUuV2luc3RvY2tzZXJ2aWNlLlNjaGVkdWxlVGFza1Jlc3BvbnNl",
                "QiJQAaoCHUluU3RvY2tnUlBDU2VydmljZUNvcmUuUHJvdG9zYgZwcm90bzM="));

            // FromGeneratedCode matches these rows to the messages in the decoded descriptor by
            // position. It also matches each name list to that message's fields in order. Adding,
            // removing or reordering a row or a name without matching changes in the descriptor
            // data therefore misbinds properties to fields. For example, the six names given for
            // SyncDetail are matched, first to last, with its fields in declaration order.
            GeneratedClrTypeInfo[] messageTypes = new GeneratedClrTypeInfo[]
            {
                MessageInfo(typeof(PingRequest), PingRequest.Parser, "DeviceId"),
                MessageInfo(typeof(PingResponse), PingResponse.Parser, "Response"),
                MessageInfo(typeof(DeviceRequest), DeviceRequest.Parser, "DeviceId", "DeviceGUID", "AppVersion"),
                MessageInfo(typeof(AuthResponse), AuthResponse.Parser, "DeviceName", "IsActive", "IsAuthorised", "IsNew", "IsDuplicate", "Reason"),
                MessageInfo(typeof(SyncDetail), SyncDetail.Parser, "DeviceId", "FileName", "SyncType", "RowCount", "FileSize", "DeviceGUID"),
                MessageInfo(typeof(SyncResponse), SyncResponse.Parser, "Done"),
                MessageInfo(typeof(SettingsRequest), SettingsRequest.Parser, "DeviceId", "DeviceGUID", "AppVersion"),
                MessageInfo(typeof(SettingsResponse), SettingsResponse.Parser, "IpAddress", "MsgPort", "AuthPort", "DataPort", "FtPort"),
                MessageInfo(typeof(FileInfoRequest), FileInfoRequest.Parser, "DeviceId", "DeviceGUID"),
                MessageInfo(typeof(FileInfoResponse), FileInfoResponse.Parser, "DataXML", "FileAttribXML"),
                MessageInfo(typeof(AppInfoRequest), AppInfoRequest.Parser, "DeviceId", "DeviceGUID"),
                MessageInfo(typeof(AppInfoResponse), AppInfoResponse.Parser, "DataXML"),
                MessageInfo(typeof(AppSettingRequest), AppSettingRequest.Parser, "DeviceId", "SettingType", "DeviceGUID"),
                MessageInfo(typeof(AppSettingResponse), AppSettingResponse.Parser, "DataXML"),
                MessageInfo(typeof(PatchInfoRequest), PatchInfoRequest.Parser, "DeviceId", "ModelName", "AndroidVer", "DeviceGUID"),
                MessageInfo(typeof(PatchInfoResponse), PatchInfoResponse.Parser, "DataXML"),
                MessageInfo(typeof(ScheduleTaskRequest), ScheduleTaskRequest.Parser, "DeviceId", "ModelName", "AndroidVer", "DeviceGUID"),
                MessageInfo(typeof(ScheduleTaskResponse), ScheduleTaskResponse.Parser, "DataXML")
            };

            // The empty dependency array builds the descriptor without any imported files. The
            // outer GeneratedClrTypeInfo has no CLR type or parser because it stands for the file
            // itself and only carries the message table.
            descriptor = FileDescriptor.FromGeneratedCode(
                descriptorData,
                new FileDescriptor[0],
                new GeneratedClrTypeInfo(null, null, messageTypes));
        }

        /// <summary>
        /// Builds one table row from the CLR type, its static parser and the C# property names for
        /// the message's fields. The four trailing nulls leave oneof names, nested enums,
        /// extensions and nested message info empty for every message built through this helper.
        /// </summary>
        private static GeneratedClrTypeInfo MessageInfo(Type clrType, MessageParser parser, params string[] propertyNames)
        {
            return new GeneratedClrTypeInfo(clrType, parser, propertyNames, null, null, null, null);
        }
    }
}
