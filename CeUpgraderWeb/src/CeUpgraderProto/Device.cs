/*
 * Holds one device's upgrade record as a protocol buffers message. The record has a nested
 * CurrentAction, identity strings such as DeviceLibName and Mac, version strings, a series of
 * timestamps kept as plain text, and several int counters. InternalWriteTo writes the non-default
 * fields in field-number order, and CalculateSize predicts the byte count of exactly that output.
 * InternalMergeFrom reads tags back into fields and keeps any it does not recognise in
 * _unknownFields, so they are written out again unchanged. The copy constructor deep-copies the
 * nested message, while MergeFrom(Device) lays only non-default values over the current ones.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
#region Messages
namespace CeUpgraderProto {
  /// <summary>
  /// Implements IBufferMessage so the library can serialize and parse through WriteContext and
  /// ParseContext, using InternalWriteTo and InternalMergeFrom, instead of through the stream-based
  /// methods alone.
  /// </summary>
  public sealed class Device : pb::IMessage<Device>, pb::IBufferMessage {
    /// <summary>
    /// One parser is shared by all callers, and its factory builds a fresh, empty Device for each
    /// parse, so parsed results never share state with each other.
    /// </summary>
    private static readonly pb::MessageParser<Device> _parser = new pb::MessageParser<Device>(() => new Device());
    /// <summary>
    /// Stays null until InternalMergeFrom meets a tag it has no case for; null means there is
    /// nothing extra to write, size or hash.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<Device> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Looks up this message's descriptor by position in the GettersReflection file descriptor,
      // so the index 2 must match where Device sits in that list of message types.
      get { return global::CeUpgraderProto.GettersReflection.Descriptor.MessageTypes[2]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      // The explicit IMessage implementation forwards to the static property, so code that works
      // through the interface gets the same descriptor as code that uses the type directly.
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Device() {
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Device(Device other) : this() {
      // The nested message is cloned so that later edits to the copy's CurrentAction cannot reach
      // the original. The strings can be shared because .NET strings are immutable, and the ints
      // and the enum are copied as values.
      currentAction_ = other.currentAction_ != null ? other.currentAction_.Clone() : null;
      deviceLibName_ = other.deviceLibName_;
      connectionLibId_ = other.connectionLibId_;
      mac_ = other.mac_;
      errorsState_ = other.errorsState_;
      versionInitial_ = other.versionInitial_;
      versionNew_ = other.versionNew_;
      startUpdateDateTime_ = other.startUpdateDateTime_;
      initVersionGetDateTime_ = other.initVersionGetDateTime_;
      initDoneDateTime_ = other.initDoneDateTime_;
      mainBlocksSendDateTime_ = other.mainBlocksSendDateTime_;
      applySendDateTime_ = other.applySendDateTime_;
      newVersionGetDateTime_ = other.newVersionGetDateTime_;
      lastBlockDateTime_ = other.lastBlockDateTime_;
      lastBlock_ = other.lastBlock_;
      requestsAll_ = other.requestsAll_;
      requestsErrors_ = other.requestsErrors_;
      triesToUpdate_ = other.triesToUpdate_;
      // Unknown fields are cloned too, so the copy serializes to the same bytes as the source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public Device Clone() {
      // Relies entirely on the copy constructor, so any new field must be copied there for Clone
      // to include it.
      return new Device(this);
    }

    /// <summary>Field number for the "currentAction" field.</summary>
    public const int CurrentActionFieldNumber = 1;
    /// <summary>
    /// Has no initializer, so null means the field is absent. Unlike the string setters, this
    /// setter accepts null, which clears the field; writing, sizing and hashing then skip it.
    /// </summary>
    private global::CeUpgraderProto.CurrentAction currentAction_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::CeUpgraderProto.CurrentAction CurrentAction {
      get { return currentAction_; }
      set {
        currentAction_ = value;
      }
    }

    /// <summary>Field number for the "deviceLibName" field.</summary>
    public const int DeviceLibNameFieldNumber = 2;
    /// <summary>
    /// Every string field starts as "" and its setter rejects null, so none of them is ever null.
    /// This is why the code elsewhere can call .Length on them without a null guard.
    /// </summary>
    private string deviceLibName_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string DeviceLibName {
      get { return deviceLibName_; }
      set {
        // CheckNotNull throws ArgumentNullException for a null value; to clear the field, assign
        // "" instead.
        deviceLibName_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "connectionLibId" field.</summary>
    public const int ConnectionLibIdFieldNumber = 3;
    private int connectionLibId_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int ConnectionLibId {
      get { return connectionLibId_; }
      set {
        connectionLibId_ = value;
      }
    }

    /// <summary>Field number for the "mac" field.</summary>
    public const int MacFieldNumber = 4;
    private string mac_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string Mac {
      get { return mac_; }
      set {
        mac_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "errorsState" field.</summary>
    public const int ErrorsStateFieldNumber = 5;
    /// <summary>
    /// Zero is this enum's default and counts as unset: it is not written, sized or hashed, and it
    /// never overwrites anything in MergeFrom.
    /// </summary>
    private global::CeUpgraderProto.ErrorsStateEnum errorsState_ = 0;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::CeUpgraderProto.ErrorsStateEnum ErrorsState {
      get { return errorsState_; }
      set {
        errorsState_ = value;
      }
    }

    /// <summary>Field number for the "versionInitial" field.</summary>
    public const int VersionInitialFieldNumber = 6;
    private string versionInitial_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string VersionInitial {
      get { return versionInitial_; }
      set {
        versionInitial_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "versionNew" field.</summary>
    public const int VersionNewFieldNumber = 7;
    private string versionNew_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string VersionNew {
      get { return versionNew_; }
      set {
        versionNew_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "startUpdateDateTime" field.</summary>
    public const int StartUpdateDateTimeFieldNumber = 8;
    /// <summary>
    /// The timestamps are held as strings, and nothing here parses them or checks their format, so
    /// any text passes through a serialize and parse round trip unchanged.
    /// </summary>
    private string startUpdateDateTime_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string StartUpdateDateTime {
      get { return startUpdateDateTime_; }
      set {
        startUpdateDateTime_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "initVersionGetDateTime" field.</summary>
    public const int InitVersionGetDateTimeFieldNumber = 9;
    private string initVersionGetDateTime_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string InitVersionGetDateTime {
      get { return initVersionGetDateTime_; }
      set {
        initVersionGetDateTime_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "initDoneDateTime" field.</summary>
    public const int InitDoneDateTimeFieldNumber = 10;
    private string initDoneDateTime_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string InitDoneDateTime {
      get { return initDoneDateTime_; }
      set {
        initDoneDateTime_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "mainBlocksSendDateTime" field.</summary>
    public const int MainBlocksSendDateTimeFieldNumber = 11;
    private string mainBlocksSendDateTime_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string MainBlocksSendDateTime {
      get { return mainBlocksSendDateTime_; }
      set {
        mainBlocksSendDateTime_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "applySendDateTime" field.</summary>
    public const int ApplySendDateTimeFieldNumber = 12;
    private string applySendDateTime_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string ApplySendDateTime {
      get { return applySendDateTime_; }
      set {
        applySendDateTime_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "newVersionGetDateTime" field.</summary>
    public const int NewVersionGetDateTimeFieldNumber = 13;
    private string newVersionGetDateTime_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string NewVersionGetDateTime {
      get { return newVersionGetDateTime_; }
      set {
        newVersionGetDateTime_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "lastBlockDateTime" field.</summary>
    public const int LastBlockDateTimeFieldNumber = 14;
    private string lastBlockDateTime_ = "";
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public string LastBlockDateTime {
      get { return lastBlockDateTime_; }
      set {
        lastBlockDateTime_ = pb::ProtoPreconditions.CheckNotNull(value, "value");
      }
    }

    /// <summary>Field number for the "lastBlock" field.</summary>
    public const int LastBlockFieldNumber = 15;
    /// <summary>
    /// For every int field, 0 counts as unset and is never written, so a reader cannot tell an
    /// explicit 0 from a field that was left out.
    /// </summary>
    private int lastBlock_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int LastBlock {
      get { return lastBlock_; }
      set {
        lastBlock_ = value;
      }
    }

    /// <summary>Field number for the "requestsAll" field.</summary>
    public const int RequestsAllFieldNumber = 16;
    /// <summary>
    /// RequestsAll is field 16, the first field here whose tag needs two bytes on the wire; see
    /// InternalWriteTo and CalculateSize.
    /// </summary>
    private int requestsAll_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int RequestsAll {
      get { return requestsAll_; }
      set {
        requestsAll_ = value;
      }
    }

    /// <summary>Field number for the "requestsErrors" field.</summary>
    public const int RequestsErrorsFieldNumber = 17;
    private int requestsErrors_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int RequestsErrors {
      get { return requestsErrors_; }
      set {
        requestsErrors_ = value;
      }
    }

    /// <summary>Field number for the "triesToUpdate" field.</summary>
    public const int TriesToUpdateFieldNumber = 18;
    private int triesToUpdate_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int TriesToUpdate {
      get { return triesToUpdate_; }
      set {
        triesToUpdate_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast turns a null or a non-Device argument into null, which the typed overload then
      // reports as not equal.
      return Equals(other as Device);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(Device other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // object.Equals treats two nulls as equal and a single null as unequal; otherwise it defers
      // to CurrentAction's own Equals.
      if (!object.Equals(CurrentAction, other.CurrentAction)) return false;
      // String != compares content, not references, so two separately read but identical strings
      // count as equal.
      if (DeviceLibName != other.DeviceLibName) return false;
      if (ConnectionLibId != other.ConnectionLibId) return false;
      if (Mac != other.Mac) return false;
      if (ErrorsState != other.ErrorsState) return false;
      if (VersionInitial != other.VersionInitial) return false;
      if (VersionNew != other.VersionNew) return false;
      if (StartUpdateDateTime != other.StartUpdateDateTime) return false;
      if (InitVersionGetDateTime != other.InitVersionGetDateTime) return false;
      if (InitDoneDateTime != other.InitDoneDateTime) return false;
      if (MainBlocksSendDateTime != other.MainBlocksSendDateTime) return false;
      if (ApplySendDateTime != other.ApplySendDateTime) return false;
      if (NewVersionGetDateTime != other.NewVersionGetDateTime) return false;
      if (LastBlockDateTime != other.LastBlockDateTime) return false;
      if (LastBlock != other.LastBlock) return false;
      if (RequestsAll != other.RequestsAll) return false;
      if (RequestsErrors != other.RequestsErrors) return false;
      if (TriesToUpdate != other.TriesToUpdate) return false;
      // Unknown fields take part in equality, so two messages with the same known fields but
      // different unrecognised data are not equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Starts at 1 and XORs in the hashes of non-default fields only. Since a default field and
      // an unset field are the same value, equal messages always produce equal hashes.
      int hash = 1;
      if (currentAction_ != null) hash ^= CurrentAction.GetHashCode();
      if (DeviceLibName.Length != 0) hash ^= DeviceLibName.GetHashCode();
      if (ConnectionLibId != 0) hash ^= ConnectionLibId.GetHashCode();
      if (Mac.Length != 0) hash ^= Mac.GetHashCode();
      if (ErrorsState != 0) hash ^= ErrorsState.GetHashCode();
      if (VersionInitial.Length != 0) hash ^= VersionInitial.GetHashCode();
      if (VersionNew.Length != 0) hash ^= VersionNew.GetHashCode();
      if (StartUpdateDateTime.Length != 0) hash ^= StartUpdateDateTime.GetHashCode();
      if (InitVersionGetDateTime.Length != 0) hash ^= InitVersionGetDateTime.GetHashCode();
      if (InitDoneDateTime.Length != 0) hash ^= InitDoneDateTime.GetHashCode();
      if (MainBlocksSendDateTime.Length != 0) hash ^= MainBlocksSendDateTime.GetHashCode();
      if (ApplySendDateTime.Length != 0) hash ^= ApplySendDateTime.GetHashCode();
      if (NewVersionGetDateTime.Length != 0) hash ^= NewVersionGetDateTime.GetHashCode();
      if (LastBlockDateTime.Length != 0) hash ^= LastBlockDateTime.GetHashCode();
      if (LastBlock != 0) hash ^= LastBlock.GetHashCode();
      if (RequestsAll != 0) hash ^= RequestsAll.GetHashCode();
      if (RequestsErrors != 0) hash ^= RequestsErrors.GetHashCode();
      if (TriesToUpdate != 0) hash ^= TriesToUpdate.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Renders the message as JSON text through the library's diagnostic formatter, which is
      // useful in logs and the debugger.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage ends up calling InternalWriteTo, so the layout lives in one place.
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Each tag byte is (field number << 3) | wire type. Field 1 is length-delimited (wire type
      // 2), so 1*8+2 = 10. Fields go out in ascending number order, and any field at its default
      // is skipped.
      if (currentAction_ != null) {
        output.WriteRawTag(10);
        output.WriteMessage(CurrentAction);
      }
      if (DeviceLibName.Length != 0) {
        // 18 = 2*8+2: field 2 as a length-delimited string.
        output.WriteRawTag(18);
        output.WriteString(DeviceLibName);
      }
      if (ConnectionLibId != 0) {
        // 24 = 3*8+0: field 3 as a varint.
        output.WriteRawTag(24);
        output.WriteInt32(ConnectionLibId);
      }
      if (Mac.Length != 0) {
        output.WriteRawTag(34);
        output.WriteString(Mac);
      }
      if (ErrorsState != 0) {
        output.WriteRawTag(40);
        // The enum is written as its underlying int in varint form, under tag 40 = 5*8+0.
        output.WriteEnum((int) ErrorsState);
      }
      if (VersionInitial.Length != 0) {
        output.WriteRawTag(50);
        output.WriteString(VersionInitial);
      }
      if (VersionNew.Length != 0) {
        output.WriteRawTag(58);
        output.WriteString(VersionNew);
      }
      if (StartUpdateDateTime.Length != 0) {
        output.WriteRawTag(66);
        output.WriteString(StartUpdateDateTime);
      }
      if (InitVersionGetDateTime.Length != 0) {
        output.WriteRawTag(74);
        output.WriteString(InitVersionGetDateTime);
      }
      if (InitDoneDateTime.Length != 0) {
        output.WriteRawTag(82);
        output.WriteString(InitDoneDateTime);
      }
      if (MainBlocksSendDateTime.Length != 0) {
        output.WriteRawTag(90);
        output.WriteString(MainBlocksSendDateTime);
      }
      if (ApplySendDateTime.Length != 0) {
        output.WriteRawTag(98);
        output.WriteString(ApplySendDateTime);
      }
      if (NewVersionGetDateTime.Length != 0) {
        output.WriteRawTag(106);
        output.WriteString(NewVersionGetDateTime);
      }
      if (LastBlockDateTime.Length != 0) {
        output.WriteRawTag(114);
        output.WriteString(LastBlockDateTime);
      }
      if (LastBlock != 0) {
        // 120 = 15*8+0. Field 15 is the last one whose tag still fits in a single varint byte.
        output.WriteRawTag(120);
        output.WriteInt32(LastBlock);
      }
      if (RequestsAll != 0) {
        // Field 16 as a varint gives tag 16*8 = 128, which needs two varint bytes: the low 7 bits
        // (0) with the continuation bit set give 128, followed by 1.
        output.WriteRawTag(128, 1);
        output.WriteInt32(RequestsAll);
      }
      if (RequestsErrors != 0) {
        // 17*8 = 136; the low 7 bits are 8, which with the continuation bit gives 136, followed by
        // 1.
        output.WriteRawTag(136, 1);
        output.WriteInt32(RequestsErrors);
      }
      if (TriesToUpdate != 0) {
        // 18*8 = 144; the low 7 bits are 16, which with the continuation bit gives 144, followed
        // by 1.
        output.WriteRawTag(144, 1);
        output.WriteInt32(TriesToUpdate);
      }
      if (_unknownFields != null) {
        // Unknown fields are appended after the known ones, so data under unrecognised tags
        // survives a parse and re-serialize.
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // This must mirror InternalWriteTo exactly, with the same skip conditions and the same tag
      // byte counts; if the two disagree, the size reported for the message no longer matches the
      // bytes actually written.
      int size = 0;
      if (currentAction_ != null) {
        // The 1 is the tag byte. ComputeMessageSize covers both the length prefix and the nested
        // message's own size.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(CurrentAction);
      }
      if (DeviceLibName.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(DeviceLibName);
      }
      if (ConnectionLibId != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(ConnectionLibId);
      }
      if (Mac.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(Mac);
      }
      if (ErrorsState != 0) {
        // Enums are sized as int varints, the same way they are written.
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) ErrorsState);
      }
      if (VersionInitial.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(VersionInitial);
      }
      if (VersionNew.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(VersionNew);
      }
      if (StartUpdateDateTime.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(StartUpdateDateTime);
      }
      if (InitVersionGetDateTime.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(InitVersionGetDateTime);
      }
      if (InitDoneDateTime.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(InitDoneDateTime);
      }
      if (MainBlocksSendDateTime.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(MainBlocksSendDateTime);
      }
      if (ApplySendDateTime.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(ApplySendDateTime);
      }
      if (NewVersionGetDateTime.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(NewVersionGetDateTime);
      }
      if (LastBlockDateTime.Length != 0) {
        size += 1 + pb::CodedOutputStream.ComputeStringSize(LastBlockDateTime);
      }
      if (LastBlock != 0) {
        size += 1 + pb::CodedOutputStream.ComputeInt32Size(LastBlock);
      }
      if (RequestsAll != 0) {
        // Fields 16 to 18 add 2 for their two-byte tags. For example, RequestsAll = 5 takes 2 + 1
        // = 3 bytes. A negative int32 is sign-extended and takes 10 value bytes, so a value of -1
        // would cost 12.
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(RequestsAll);
      }
      if (RequestsErrors != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(RequestsErrors);
      }
      if (TriesToUpdate != 0) {
        size += 2 + pb::CodedOutputStream.ComputeInt32Size(TriesToUpdate);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Device other) {
      // Merging from null does nothing and does not throw.
      if (other == null) {
        return;
      }
      if (other.currentAction_ != null) {
        // If this side has no nested message, an empty one is created first and the other's is
        // merged into it. Sub-fields that are set only on this side are kept, not replaced.
        if (currentAction_ == null) {
          CurrentAction = new global::CeUpgraderProto.CurrentAction();
        }
        CurrentAction.MergeFrom(other.CurrentAction);
      }
      // Only non-empty strings and non-zero numbers overwrite, so a merge can never reset a field
      // to "" or 0; to reset one, assign it directly.
      if (other.DeviceLibName.Length != 0) {
        DeviceLibName = other.DeviceLibName;
      }
      if (other.ConnectionLibId != 0) {
        ConnectionLibId = other.ConnectionLibId;
      }
      if (other.Mac.Length != 0) {
        Mac = other.Mac;
      }
      if (other.ErrorsState != 0) {
        ErrorsState = other.ErrorsState;
      }
      if (other.VersionInitial.Length != 0) {
        VersionInitial = other.VersionInitial;
      }
      if (other.VersionNew.Length != 0) {
        VersionNew = other.VersionNew;
      }
      if (other.StartUpdateDateTime.Length != 0) {
        StartUpdateDateTime = other.StartUpdateDateTime;
      }
      if (other.InitVersionGetDateTime.Length != 0) {
        InitVersionGetDateTime = other.InitVersionGetDateTime;
      }
      if (other.InitDoneDateTime.Length != 0) {
        InitDoneDateTime = other.InitDoneDateTime;
      }
      if (other.MainBlocksSendDateTime.Length != 0) {
        MainBlocksSendDateTime = other.MainBlocksSendDateTime;
      }
      if (other.ApplySendDateTime.Length != 0) {
        ApplySendDateTime = other.ApplySendDateTime;
      }
      if (other.NewVersionGetDateTime.Length != 0) {
        NewVersionGetDateTime = other.NewVersionGetDateTime;
      }
      if (other.LastBlockDateTime.Length != 0) {
        LastBlockDateTime = other.LastBlockDateTime;
      }
      if (other.LastBlock != 0) {
        LastBlock = other.LastBlock;
      }
      if (other.RequestsAll != 0) {
        RequestsAll = other.RequestsAll;
      }
      if (other.RequestsErrors != 0) {
        RequestsErrors = other.RequestsErrors;
      }
      if (other.TriesToUpdate != 0) {
        TriesToUpdate = other.TriesToUpdate;
      }
      // Combines both sets of unknown fields, so data under unrecognised tags from either message
      // is kept.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage drives InternalMergeFrom. Parsing into an instance that already holds data
      // merges into it rather than replacing it.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, or at the end of the current length limit when
      // this is a nested message, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        switch (tag) {
          default:
            // Any tag without a case goes here rather than causing a failure. That includes a
            // known field number arriving with a different wire type, since the wire type is part
            // of the tag value: field 3 as length-delimited would be 26, not 24.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 10: {
            if (currentAction_ == null) {
              // Repeated occurrences of field 1 all merge into the same nested instance instead of
              // each one replacing the last.
              CurrentAction = new global::CeUpgraderProto.CurrentAction();
            }
            input.ReadMessage(CurrentAction);
            break;
          }
          case 18: {
            // For scalar fields, a later occurrence overwrites an earlier one, so the last value
            // in the input wins.
            DeviceLibName = input.ReadString();
            break;
          }
          case 24: {
            ConnectionLibId = input.ReadInt32();
            break;
          }
          case 34: {
            Mac = input.ReadString();
            break;
          }
          case 40: {
            // The cast keeps the numeric value even when no named member of ErrorsStateEnum
            // matches it, and that number is written back out unchanged.
            ErrorsState = (global::CeUpgraderProto.ErrorsStateEnum) input.ReadEnum();
            break;
          }
          case 50: {
            VersionInitial = input.ReadString();
            break;
          }
          case 58: {
            VersionNew = input.ReadString();
            break;
          }
          case 66: {
            StartUpdateDateTime = input.ReadString();
            break;
          }
          case 74: {
            InitVersionGetDateTime = input.ReadString();
            break;
          }
          case 82: {
            InitDoneDateTime = input.ReadString();
            break;
          }
          case 90: {
            MainBlocksSendDateTime = input.ReadString();
            break;
          }
          case 98: {
            ApplySendDateTime = input.ReadString();
            break;
          }
          case 106: {
            NewVersionGetDateTime = input.ReadString();
            break;
          }
          case 114: {
            LastBlockDateTime = input.ReadString();
            break;
          }
          case 120: {
            LastBlock = input.ReadInt32();
            break;
          }
          // ReadTag has already decoded the two bytes 128, 1 into the single value 128, so one
          // case covers field 16; the same holds for 136 and 144 below.
          case 128: {
            RequestsAll = input.ReadInt32();
            break;
          }
          case 136: {
            RequestsErrors = input.ReadInt32();
            break;
          }
          case 144: {
            TriesToUpdate = input.ReadInt32();
            break;
          }
        }
      }
    }
  }

}

#endregion

#endregion Designer generated code
