/*
 * Defines four protobuf message types with string fields: a file-info response with two XML
 * strings, an app-info request keyed by device id and GUID, an app-info response with one XML
 * string, and an app-setting request that adds a setting type. Each type follows the same cycle. A
 * static parser creates an empty instance, and InternalMergeFrom fills it tag by tag from the
 * input. WriteTo and CalculateSize emit and measure the same bytes, in field-number order. Empty
 * strings count as unset and are never written, so an empty field and a missing field read back
 * alike. Tags a type does not recognize are kept in its unknown-field set and written back out
 * after the known fields.
 */
namespace InStockgRPCServiceCore.Protos
{
    using pb = global::Google.Protobuf;
    using pbr = global::Google.Protobuf.Reflection;

    /// <summary>
    /// Message with DataXML at field 1 and FileAttribXML at field 2. Both default to empty and can
    /// never hold null, because every write goes through a null-checking setter or the copy
    /// constructor.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class FileInfoResponse : pb::IMessage<FileInfoResponse>
        , pb::IBufferMessage
    {
        /// <summary>
        /// Holds fields read from the input whose tags match no known field. It stays null until
        /// the first such field arrives, which is why the instance code below checks for null
        /// before using it.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        /// <summary>
        /// Each wire tag is the field number shifted left three bits, plus wire type 2 for
        /// length-delimited data. So field 1 gives 8 + 2 = 10 and field 2 gives 16 + 2 = 18, the
        /// values used when writing and reading.
        /// </summary>
        public const int DataXMLFieldNumber = 1;
        public const int FileAttribXMLFieldNumber = 2;

        /// <summary>
        /// The parser's factory yields a fresh empty message that parsing then fills, so every
        /// parse returns a new object rather than reusing one.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pb::MessageParser<FileInfoResponse> Parser { get { return _parser; } }

        /// <summary>
        /// Looks up this message's schema description by position 9 in the shared descriptor's
        /// message list. The JSON formatter used by ToString depends on it, so the index has to
        /// match the order of messages in that descriptor.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pbr::MessageDescriptor Descriptor { get { return global::InStockgRPCServiceCore.Protos.WinStockReflection.Descriptor.MessageTypes[9]; } }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }

        /// <summary>
        /// Backing fields start as empty strings rather than null, so the Length checks throughout
        /// the class never meet null.
        /// </summary>
        private string dataXML_ = "";
        private string fileAttribXML_ = "";

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public FileInfoResponse() { }

        /// <summary>
        /// Copies both strings by reference, which is enough because .NET strings are immutable;
        /// the unknown fields go through UnknownFieldSet.Clone instead of being assigned directly.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public FileInfoResponse(FileInfoResponse other) : this() {
      dataXML_ = other.dataXML_;
      fileAttribXML_ = other.fileAttribXML_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

        /// <summary>
        /// Builds the result through the copy constructor, so editing the clone's properties leaves
        /// this instance unchanged.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public FileInfoResponse Clone() {
      return new FileInfoResponse(this);
    }

        /// <summary>
        /// Null is rejected by ProtoPreconditions.CheckNotNull with an ArgumentNullException. To
        /// clear the field, assign an empty string, which also leaves it out of the serialized
        /// bytes.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string DataXML {
          get { return dataXML_; }
          set {
            dataXML_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>
        /// Follows the same null rule as DataXML; an empty value means field 2 is skipped on write.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string FileAttribXML {
          get { return fileAttribXML_; }
          set {
            fileAttribXML_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>
        /// A null argument, or an object of another type, becomes null through the as cast and
        /// therefore compares unequal.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override bool Equals(object other) {
          return Equals(other as FileInfoResponse);
        }

        /// <summary>
        /// Compares the strings with ordinal equality, then the unknown-field sets. Two messages
        /// that differ only in an unrecognized field are therefore unequal.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool Equals(FileInfoResponse other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          if (DataXML != other.DataXML) return false;
          if (FileAttribXML != other.FileAttribXML) return false;
          return Equals(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// Starts at 1 and XORs in the hash of each non-empty field and of the unknown-field set.
        /// Equal messages feed the same values in, so they hash alike. With both strings empty and
        /// no unknown fields, the result is 1.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override int GetHashCode() {
          int hash = 1;
          if (DataXML.Length != 0) hash ^= DataXML.GetHashCode();
          if (FileAttribXML.Length != 0) hash ^= FileAttribXML.GetHashCode();
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        /// <summary>
        /// Renders the message as diagnostic JSON; the DebuggerDisplay attribute on the class shows
        /// this same text in the debugger.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override string ToString() {
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        /// <summary>
        /// Passes the work to the output stream, which calls back into InternalWriteTo; no length
        /// prefix for the message as a whole is added here.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
          output.WriteRawMessage(this);
        }

        /// <summary>
        /// Writes the fields in ascending number order, each as a one-byte tag followed by a
        /// length-prefixed UTF-8 string, then appends any unknown fields unchanged. Empty strings
        /// are skipped, so a message with both fields empty and no unknown fields writes zero
        /// bytes. Any change here must be mirrored in CalculateSize.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          if (DataXML.Length != 0) {
            output.WriteRawTag(10);
            output.WriteString(DataXML);
          }
          if (FileAttribXML.Length != 0) {
            output.WriteRawTag(18);
            output.WriteString(FileAttribXML);
          }
          if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
          }
        }

        /// <summary>
        /// Must total exactly the bytes InternalWriteTo emits. Each present field costs one tag
        /// byte plus ComputeStringSize, which covers the varint length and the UTF-8 bytes. A
        /// DataXML of "&lt;a/&gt;" gives 1 + (1 + 4) = 6; a 128-byte string needs a two-byte
        /// length, giving 1 + 2 + 128 = 131.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public int CalculateSize() {
          int size = 0;
          if (DataXML.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(DataXML);
          }
          if (FileAttribXML.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(FileAttribXML);
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        /// <summary>
        /// Copies only the non-empty fields of other, so an empty string there never clears a value
        /// here, and a null other changes nothing. Unknown fields from both sides are combined
        /// rather than replaced.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(FileInfoResponse other) {
          if (other == null) {
            return;
          }
          if (other.DataXML.Length != 0) {
            DataXML = other.DataXML;
          }
          if (other.FileAttribXML.Length != 0) {
            FileAttribXML = other.FileAttribXML;
          }
          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// Reads to the end of the input via the stream's buffer path into InternalMergeFrom.
        /// Fields already set here stay as they are unless the input carries a new value for them.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
          input.ReadRawMessage(this);
        }

        /// <summary>
        /// Reads tags until ReadTag returns 0 at the end of input. If a tag repeats, its later
        /// value overwrites the earlier one, so the last occurrence wins.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                // The low three bits of a tag hold the wire type; 4 marks the end of a group,
                // which this message never opens.
                if ((tag & 7) == 4) {
            // Abort on an end GROUP tag, same as the generated
            // MergeFrom(CodedInputStream)
            return;
          }
          switch (tag) {
            // Any other tag lands here, including a known field number sent with an unexpected
            // wire type; for example, tag 8 is field 1 as a varint.
            default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
            case 10: {
              DataXML = input.ReadString();
              break;
            }
            case 18: {
              FileAttribXML = input.ReadString();
              break;
            }
          }
            }
        }

        /// <summary>
        /// Static and read-only, so a single parser serves every caller of Parser.
        /// </summary>
        private static readonly pb::MessageParser<FileInfoResponse> _parser = new pb::MessageParser<FileInfoResponse>(() => new FileInfoResponse());
    }

    /// <summary>
    /// Request with DeviceId at field 1 and DeviceGUID at field 2, laid out like FileInfoResponse
    /// with wire tags 10 and 18.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class AppInfoRequest : pb::IMessage<AppInfoRequest>
        , pb::IBufferMessage
    {
        /// <summary>
        /// Null until a tag other than 10 or 18 is read, or unknown fields are merged in from
        /// another request.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        public const int DeviceIdFieldNumber = 1;
        public const int DeviceGUIDFieldNumber = 2;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pb::MessageParser<AppInfoRequest> Parser { get { return _parser; } }

        /// <summary>
        /// Resolved by position 10 in the shared descriptor's message list.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pbr::MessageDescriptor Descriptor { get { return global::InStockgRPCServiceCore.Protos.WinStockReflection.Descriptor.MessageTypes[10]; } }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }

        /// <summary>
        /// Both default to empty, so an unset id and an empty id cannot be told apart, either in
        /// the serialized bytes or by Equals.
        /// </summary>
        private string deviceId_ = "";
        private string deviceGUID_ = "";

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public AppInfoRequest() { }

        /// <summary>
        /// The strings are shared by reference, which immutability allows; the unknown fields pass
        /// through UnknownFieldSet.Clone.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public AppInfoRequest(AppInfoRequest other) : this() {
      deviceId_ = other.deviceId_;
      deviceGUID_ = other.deviceGUID_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public AppInfoRequest Clone() {
      return new AppInfoRequest(this);
    }

        /// <summary>
        /// Rejects null. An empty id is accepted but never serialized, so a reader gets the default
        /// empty string back.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string DeviceId {
          get { return deviceId_; }
          set {
            deviceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>
        /// Same null rule as DeviceId; the value is written under tag 18 only when it is non-empty.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string DeviceGUID {
          get { return deviceGUID_; }
          set {
            deviceGUID_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override bool Equals(object other) {
          return Equals(other as AppInfoRequest);
        }

        /// <summary>
        /// Two requests with the same id and GUID still differ if only one of them carries leftover
        /// unknown fields.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool Equals(AppInfoRequest other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          if (DeviceId != other.DeviceId) return false;
          if (DeviceGUID != other.DeviceGUID) return false;
          return Equals(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// XORs the hashes of the non-empty id, the non-empty GUID and the unknown fields into a
        /// starting value of 1.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override int GetHashCode() {
          int hash = 1;
          if (DeviceId.Length != 0) hash ^= DeviceId.GetHashCode();
          if (DeviceGUID.Length != 0) hash ^= DeviceGUID.GetHashCode();
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override string ToString() {
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
          output.WriteRawMessage(this);
        }

        /// <summary>
        /// DeviceId goes first under tag 10, then DeviceGUID under tag 18, then any unknown fields.
        /// CalculateSize assumes exactly this set of writes.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          if (DeviceId.Length != 0) {
            output.WriteRawTag(10);
            output.WriteString(DeviceId);
          }
          if (DeviceGUID.Length != 0) {
            output.WriteRawTag(18);
            output.WriteString(DeviceGUID);
          }
          if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
          }
        }

        /// <summary>
        /// With DeviceId "42" and an empty GUID, the size is 1 + (1 + 2) = 4 bytes.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public int CalculateSize() {
          int size = 0;
          if (DeviceId.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(DeviceId);
          }
          if (DeviceGUID.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(DeviceGUID);
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        /// <summary>
        /// When other has an empty DeviceId, this request keeps its own id; only a non-empty value
        /// replaces it.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(AppInfoRequest other) {
          if (other == null) {
            return;
          }
          if (other.DeviceId.Length != 0) {
            DeviceId = other.DeviceId;
          }
          if (other.DeviceGUID.Length != 0) {
            DeviceGUID = other.DeviceGUID;
          }
          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
          input.ReadRawMessage(this);
        }

        /// <summary>
        /// Tags 10 and 18 fill the id and the GUID; every other tag is kept as an unknown field; a
        /// zero tag ends the loop.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                if ((tag & 7) == 4) {
            // Abort on an end GROUP tag, same as the generated
            // MergeFrom(CodedInputStream)
            return;
          }
          switch (tag) {
            default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
            case 10: {
              DeviceId = input.ReadString();
              break;
            }
            case 18: {
              DeviceGUID = input.ReadString();
              break;
            }
          }
            }
        }

        /// <summary>
        /// Single static parser whose factory starts each parse from an empty request.
        /// </summary>
        private static readonly pb::MessageParser<AppInfoRequest> _parser = new pb::MessageParser<AppInfoRequest>(() => new AppInfoRequest());
    }

    /// <summary>
    /// Response with a single string, DataXML, at field 1 (tag 10); every other tag goes into the
    /// unknown-field set.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class AppInfoResponse : pb::IMessage<AppInfoResponse>
        , pb::IBufferMessage
    {
        /// <summary>
        /// Stays null unless unknown tags are read or merged in.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        public const int DataXMLFieldNumber = 1;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pb::MessageParser<AppInfoResponse> Parser { get { return _parser; } }

        /// <summary>
        /// Resolved by position 11 in the shared descriptor's message list.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pbr::MessageDescriptor Descriptor { get { return global::InStockgRPCServiceCore.Protos.WinStockReflection.Descriptor.MessageTypes[11]; } }
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }

        /// <summary>
        /// Starts empty, so a freshly built response serializes to nothing until DataXML is set.
        /// </summary>
        private string dataXML_ = "";

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public AppInfoResponse() { }

        /// <summary>
        /// Copies the string by reference and passes the unknown fields through
        /// UnknownFieldSet.Clone.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public AppInfoResponse(AppInfoResponse other) : this() {
      dataXML_ = other.dataXML_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public AppInfoResponse Clone() {
      return new AppInfoResponse(this);
    }

        /// <summary>
        /// Null throws through CheckNotNull; an empty string leaves field 1 out on write.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string DataXML {
          get { return dataXML_; }
          set {
            dataXML_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override bool Equals(object other) {
          return Equals(other as AppInfoResponse);
        }

        /// <summary>
        /// Compares DataXML ordinally, then the unknown fields.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool Equals(AppInfoResponse other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          if (DataXML != other.DataXML) return false;
          return Equals(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// With DataXML empty and no unknown fields, the hash is the constant 1, so all such empty
        /// responses hash alike.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override int GetHashCode() {
          int hash = 1;
          if (DataXML.Length != 0) hash ^= DataXML.GetHashCode();
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override string ToString() {
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
          output.WriteRawMessage(this);
        }

        /// <summary>
        /// An empty response with no unknown fields writes nothing, and zero bytes parse back as an
        /// empty response.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          if (DataXML.Length != 0) {
            output.WriteRawTag(10);
            output.WriteString(DataXML);
          }
          if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
          }
        }

        /// <summary>
        /// A DataXML of 300 UTF-8 bytes needs a two-byte varint length, so the size is 1 + 2 + 300
        /// = 303.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public int CalculateSize() {
          int size = 0;
          if (DataXML.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(DataXML);
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        /// <summary>
        /// A null other, or one with an empty DataXML, leaves this response's text unchanged.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(AppInfoResponse other) {
          if (other == null) {
            return;
          }
          if (other.DataXML.Length != 0) {
            DataXML = other.DataXML;
          }
          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
          input.ReadRawMessage(this);
        }

        /// <summary>
        /// Only tag 10 is recognized; a repeated tag 10 overwrites DataXML, so the last value wins.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                if ((tag & 7) == 4) {
            // Abort on an end GROUP tag, same as the generated
            // MergeFrom(CodedInputStream)
            return;
          }
          switch (tag) {
            default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
            case 10: {
              DataXML = input.ReadString();
              break;
            }
          }
            }
        }

        /// <summary>
        /// Factory-backed parser shared by all callers.
        /// </summary>
        private static readonly pb::MessageParser<AppInfoResponse> _parser = new pb::MessageParser<AppInfoResponse>(() => new AppInfoResponse());
    }

    /// <summary>
    /// Request with three strings: DeviceId at field 1, SettingType at field 2 and DeviceGUID at
    /// field 3. Field 3 is length-delimited too, so its tag is 24 + 2 = 26.
    /// </summary>
    [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
    public sealed class AppSettingRequest : pb::IMessage<AppSettingRequest>
        , pb::IBufferMessage
    {
        /// <summary>
        /// Null until a tag other than 10, 18 or 26 is read or merged in.
        /// </summary>
        private pb::UnknownFieldSet _unknownFields;

        /// <summary>
        /// DeviceGUID is field 3 here but field 2 in AppInfoRequest, so bytes from one request type
        /// do not decode as the other even though the names match.
        /// </summary>
        public const int DeviceIdFieldNumber = 1;
        public const int SettingTypeFieldNumber = 2;
        public const int DeviceGUIDFieldNumber = 3;

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pb::MessageParser<AppSettingRequest> Parser { get { return _parser; } }

        /// <summary>
        /// Resolved by position 12 in the shared descriptor's message list.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public static pbr::MessageDescriptor Descriptor { get { return global::InStockgRPCServiceCore.Protos.WinStockReflection.Descriptor.MessageTypes[12]; } }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }

        /// <summary>
        /// All three fields start empty, and Length checks rely on them never being null.
        /// </summary>
        private string deviceId_ = "";
        private string settingType_ = "";
        private string deviceGUID_ = "";

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public AppSettingRequest() { }

        /// <summary>
        /// Copies all three strings by reference, then the unknown fields through
        /// UnknownFieldSet.Clone.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public AppSettingRequest(AppSettingRequest other) : this() {
      deviceId_ = other.deviceId_;
      settingType_ = other.settingType_;
      deviceGUID_ = other.deviceGUID_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public AppSettingRequest Clone() {
      return new AppSettingRequest(this);
    }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string DeviceId {
          get { return deviceId_; }
          set {
            deviceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        /// <summary>
        /// Rejects null like the other setters; an empty setting type is not written.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string SettingType {
          get { return settingType_; }
          set {
            settingType_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public string DeviceGUID {
          get { return deviceGUID_; }
          set {
            deviceGUID_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
          }
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override bool Equals(object other) {
          return Equals(other as AppSettingRequest);
        }

        /// <summary>
        /// All three strings must match ordinally, and so must the unknown fields.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public bool Equals(AppSettingRequest other) {
          if (ReferenceEquals(other, null)) {
            return false;
          }
          if (ReferenceEquals(other, this)) {
            return true;
          }
          if (DeviceId != other.DeviceId) return false;
          if (SettingType != other.SettingType) return false;
          if (DeviceGUID != other.DeviceGUID) return false;
          return Equals(_unknownFields, other._unknownFields);
        }

        /// <summary>
        /// Starts at 1 and XORs in each non-empty string's hash and the unknown-field hash.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override int GetHashCode() {
          int hash = 1;
          if (DeviceId.Length != 0) hash ^= DeviceId.GetHashCode();
          if (SettingType.Length != 0) hash ^= SettingType.GetHashCode();
          if (DeviceGUID.Length != 0) hash ^= DeviceGUID.GetHashCode();
          if (_unknownFields != null) {
            hash ^= _unknownFields.GetHashCode();
          }
          return hash;
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public override string ToString() {
          return pb::JsonFormatter.ToDiagnosticString(this);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void WriteTo(pb::CodedOutputStream output) {
          output.WriteRawMessage(this);
        }

        /// <summary>
        /// Emits tags 10, 18 and 26 in that order for the non-empty fields, then the unknown
        /// fields.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
          if (DeviceId.Length != 0) {
            output.WriteRawTag(10);
            output.WriteString(DeviceId);
          }
          if (SettingType.Length != 0) {
            output.WriteRawTag(18);
            output.WriteString(SettingType);
          }
          if (DeviceGUID.Length != 0) {
            output.WriteRawTag(26);
            output.WriteString(DeviceGUID);
          }
          if (_unknownFields != null) {
            _unknownFields.WriteTo(ref output);
          }
        }

        /// <summary>
        /// With DeviceId "1", SettingType "ui" and an empty DeviceGUID, the size is (1 + 1 + 1) +
        /// (1 + 1 + 2) = 7 bytes.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public int CalculateSize() {
          int size = 0;
          if (DeviceId.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(DeviceId);
          }
          if (SettingType.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(SettingType);
          }
          if (DeviceGUID.Length != 0) {
            size += 1 + pb::CodedOutputStream.ComputeStringSize(DeviceGUID);
          }
          if (_unknownFields != null) {
            size += _unknownFields.CalculateSize();
          }
          return size;
        }

        /// <summary>
        /// Each of the three fields is replaced only when other's value is non-empty; the unknown
        /// fields are combined.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(AppSettingRequest other) {
          if (other == null) {
            return;
          }
          if (other.DeviceId.Length != 0) {
            DeviceId = other.DeviceId;
          }
          if (other.SettingType.Length != 0) {
            SettingType = other.SettingType;
          }
          if (other.DeviceGUID.Length != 0) {
            DeviceGUID = other.DeviceGUID;
          }
          _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
        }

        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        public void MergeFrom(pb::CodedInputStream input) {
          input.ReadRawMessage(this);
        }

        /// <summary>
        /// Case 26 reads DeviceGUID. Bytes built with AppInfoRequest's layout would carry the GUID
        /// under tag 18, so it would land in SettingType here.
        /// </summary>
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("protoc", null)]
        void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
            uint tag;
            while ((tag = input.ReadTag()) != 0) {
                if ((tag & 7) == 4) {
            // Abort on an end GROUP tag, same as the generated
            // MergeFrom(CodedInputStream)
            return;
          }
          switch (tag) {
            default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
            case 10: {
              DeviceId = input.ReadString();
              break;
            }
            case 18: {
              SettingType = input.ReadString();
              break;
            }
            case 26: {
              DeviceGUID = input.ReadString();
              break;
            }
          }
            }
        }

        /// <summary>
        /// Shared parser whose factory starts each parse from an empty setting request.
        /// </summary>
        private static readonly pb::MessageParser<AppSettingRequest> _parser = new pb::MessageParser<AppSettingRequest>(() => new AppSettingRequest());
    }

}
