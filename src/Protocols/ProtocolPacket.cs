/*
 * Models one layer of a protocol stack as a linked chain: each instance holds a header struct, an
 * optional footer and a payload that is either the next ProtocolPacket or a terminal
 * PayloadPacket, with m_parent pointing back up. Structural and value changes are made under the
 * writer lock and then reported to the root protocol's OnEncapsulationChanged, which drops cached
 * state and forwards the event to subscribers. Length, offsets, packet count and removed-status
 * are cached on the root and recomputed lazily when read after being invalidated. Queries and
 * updates walk every field through ForeachFieldBase, using small nested visitor classes whose
 * callbacks return false to stop the walk. The stack is saved to and loaded from an XML tree or
 * written to a binary writer, and Mesh stretches multi-value field sequences so that they line up
 * to a common packet count.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using TmpGUILib;
using Ixlevik.RpFramework.Metaschema;
using MultiValue;

using DortaVo.Shared;
using DortaVo.Shared.TrafficUtils;

namespace DortaVo.Traffic.Middleware.Protocols
{
  /// <summary>
  /// basic class for testing one protocol, can be modified by user
  /// </summary>
 
  public sealed class ProtocolPacket : Packet, ICloneable
  {
    /// <summary>
    /// Raised when the encapsulation of the protocol stack changes.
    /// </summary>   
    public event EncapsulationChangedHandler EncapsulationChangedEvent
    {
      // The accessors only combine and remove delegates; subscribers are called from
      // OnEncapsulationChanged, and because mutators report to the root protocol, subscribers on
      // the root see changes made anywhere in the stack.
      add { m_encapsulationChangedHandler += value; }
      remove { m_encapsulationChangedHandler -= value; }
    }

    /// <summary>
    /// additional protocol tags described in translator's metaschema
    /// </summary>
    private List<TranslatorTag> m_translatorTags = new List<TranslatorTag>();    
    /// <summary>
    /// additional iterators/comparators described in translator's metaschema
    /// </summary>
    private List<InstanceLookup> m_instanceLookups = new List<InstanceLookup>();

    /// <summary>
    /// Handlers of the encapsulation changed event
    /// </summary>
    private EncapsulationChangedHandler m_encapsulationChangedHandler;
    /// <summary>
    /// Protocol Header
    /// </summary>
    private FieldStruct m_header;
    /// <summary>
    /// Next packet (describe by next instance of Protocol) or PayloadPacket.
    /// </summary>
    internal Packet m_payload;
    /// <summary>
    /// Type of the protocol {ethernet, ip ...}
    /// </summary>
    private ProtocolType m_type;
     
    /// <summary>
    /// Created in Init only when the protocol type defines a footer. It may be a single Field or a
    /// FieldStruct: Save casts it to FieldStruct when the footer is not template-defined, and Fill
    /// and CalculateOffsets handle a plain Field separately.
    /// </summary>
    private FieldBase m_footer;
    /// <summary>
    /// sub-protocols will not be displayed in GUI. 
    /// This attribute will not be serialized and translated to QT project, and serialized to xml for REST API.
    /// this is only for restoring the value after setting the packet from API. 
    /// and for tail protocols of header/tailer, cannot be delete even this value is true
    /// </summary>
    internal bool m_canBeDeleted = true;
    /// <summary>
    /// to tell whether the while stack protocols are valid considering packet length
    /// </summary>
    private bool m_lengthValid;
    /// <summary>
    /// to tell whether the while stack protocols are valid considering offset
    /// </summary>
    private bool m_offsetValid;
    /// <summary>
    /// the protocol stack packet length
    /// </summary>
    private int m_length;
    /// <summary>
    /// Index of the packet from the other generated packets
    /// </summary>
    private ulong m_packetIndex;
    /// <summary>
    /// Count of the packet from the other generated packets
    /// </summary>
    private ulong m_packetCount;
    /// <summary>
    /// 
    /// </summary>
    private bool m_packetValid;
    /// <summary>
    /// 
    /// </summary>
    private bool m_packetRemoved;
    /// <summary>
    /// This protocol is removed from the packet
    /// </summary>
    private bool m_packetProtocolRemoved;
    /// <summary>
    /// id
    /// </summary>
    private Guid m_id = Guid.Empty;
    /// <summary>
    /// IELD metrics.
    /// </summary>
    private MVValueSequence m_rxidValue;

    /// <summary>
    /// Set by _Load when the template file cannot be found and the "custom" placeholder type is
    /// used instead; while it is true, header and footer field nodes in the XML are ignored.
    /// </summary>
    private bool m_errorLoadingType = false;
    private string m_loadErrorMessage = string.Empty;

    /// <summary>
    /// Traffic Group ID used in the per-stream-bandwidth(PSB) feature.
    /// </summary>
    private MVValueSequence m_tgValue;

    /// <summary>
    /// Filled from a "__fd" child node or from "flowDescriptor" metadata stored on the root; Init
    /// does not reset it, _Load does.
    /// </summary>
    private DynamicFieldFlowDescriptor m_flowDescriptor;
    /// <summary>
    /// Setting this through FrameType invalidates only this instance's length and offset flags and
    /// raises no event.
    /// </summary>
    private IFrameType m_frameType = null;
    /// <summary>
    /// Contains tracker objects for dynamic fields. Only root protocol of packet keeps it.
    /// </summary>
    private Dictionary<string, DynamicFieldTracker> m_dynamicFieldTrackers;
    /// <summary>
    /// Loaded from "dynamicFieldsProviderInfo" metadata into the root protocol only, and cloned by
    /// Clone rather than shared.
    /// </summary>
    private DynamicFieldsProviderInfo m_dynamicFieldsProviderInfo;
    /// <summary>
    /// 
    /// </summary>
    public ProtocolPacket()
    { }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="type"></param>
    public ProtocolPacket(ProtocolType type)
    {
      // Init builds the tag list, header, footer and an empty PayloadPacket from the type; a new
      // instance has no parent, so no encapsulation event is raised here.
      Init(type);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="stream"></param>
    public ProtocolPacket(Stream stream)
    {
      // Parses the stream into an XML tree and loads it with multi-values included, the same
      // default as the IxXmlNode constructor.
      Load(IxXmlReader.CreateTreeFromStream(stream), 
        eSerializationOptions.kIncludeMultiValues);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="options"></param>
    public ProtocolPacket(Stream stream, eSerializationOptions options)
    {
      Load(IxXmlReader.CreateTreeFromStream(stream), options);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="root"></param>
    public ProtocolPacket(IxXmlNode root)
    {
      // Loads from an already parsed <protocol> node, including multi-value nodes.
      Load(root, eSerializationOptions.kIncludeMultiValues);
    }
    
    /// <summary>
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="arg"></param>
    internal void OnEncapsulationChanged(object sender, 
      EncapsulationChangedArg arg)
    {
      // The Guid-to-field cache is dropped only when the target is a FieldChoice or a
      // ProtocolPacket, that is when the set of fields in the stack can change; a plain value edit
      // keeps the cached map.
      if (arg.Target is FieldChoice || arg.Target is ProtocolPacket)
      {
        using (new WriterLock(SyncRoot))
          m_fieldsMap = null;
      }

      // Length, offsets, packet count and packet status are invalidated more widely, also for a
      // null target and for any "Value" change, because a value edit can change a field's
      // multi-value count or its length. The lock is released before the handlers run.
      if (arg.Target is FieldChoice || arg.Target is ProtocolPacket ||
        arg.Target == null || arg.PropertyName == "Value")
      {
        using (new WriterLock(SyncRoot))
        {
          m_lengthValid = false;
          m_offsetValid = false;
          m_packetCount = 0;
          m_packetValid = false;
        }
      }
       // Subscribers are called outside the writer lock, so a handler may read or change the stack
       // without running inside this lock.
       if (m_encapsulationChangedHandler != null)
        m_encapsulationChangedHandler(sender, arg);
    }

    /// <summary>
    /// Additional protocol tags described in translator's metaschema
    /// </summary>
    public List<TranslatorTag> TranslatorTags 
    {
      get
      { 
        // Returns the live list held by this protocol; the reader lock covers only reading the
        // reference, not later use of the list.
        using (new ReaderLock(SyncRoot))
          return m_translatorTags; 
      }
    }

    /// <summary>
    /// Additional iterators/comparators described in translator's metaschema
    /// </summary>
    public List<InstanceLookup> InstanceLookups 
    {
      get
      {
        using (new ReaderLock(SyncRoot))
          return m_instanceLookups;
      }
    }

    /// <summary>
    /// Protocol Header.
    /// </summary>
    public FieldStruct Header
    {
      get 
      {
        using (new ReaderLock(SyncRoot))
          return m_header; 
      }
    }

    /// <summary>
    /// Protocol Footer. Usually it is PAD field.
    /// </summary>
    public FieldBase Footer
    {
      get 
      {
        using (new ReaderLock(SyncRoot))
          return m_footer; 
      }
    }

    /// <summary>
    /// Stack Length.
    /// </summary>
    public override int Length 
    {
      get
      {
        using (new ReaderLock(SyncRoot))
        {
          // Validity is checked on the root because the root's CalculateLength recurses through
          // every payload and resets m_length at each layer. The value returned is this layer's
          // m_length, the bits from this header down to its footer (AsByteArray divides it by 8).
          ProtocolPacket p = GetRootProtocol();
          if (!p.LengthValid)
            p.CalculateLength();
          return m_length;
        }
      }
    }

    /// <summary>
    /// This (sub)protocol can be removed from the packet.
    /// THIS value is not serialized yet.
    /// </summary>
    public bool CanBeDeleted
    {
      // Read from the "delete" attribute in _Load and changed for a whole stack by SetCanBeDeleted
      // and the ClearReadOnly methods.
      get { return m_canBeDeleted; }
    }

    /// <summary>
    /// 
    /// </summary>
    public bool ErrorLoadingType
    {
      // True after _Load had to replace a missing template with the "custom" placeholder;
      // LoadErrorMessage then names the missing file.
      get { return m_errorLoadingType; }
    }

    /// <summary>
    /// 
    /// </summary>
    public string LoadErrorMessage
    {
      get { return m_loadErrorMessage; }
    }

    /// <summary>
    /// This property provides access to the string representation of the Protocol ID. The ID is intended to be unique and can be used as a reference or hash for example.
    /// </summary>
    public Guid Id
    {
      get
      {
        // A writer lock is needed because the first read assigns a new Guid. After that the id
        // stays fixed until SetId or _Load replaces it. Save, GetAllIds and Clone read it, so each
        // of them can assign the id.
        using (new WriterLock(SyncRoot))
        {
          if (m_id == Guid.Empty)
            m_id = Guid.NewGuid();
          return m_id;
        }
      }
    }

    /// <summary>
    /// Protocol Type.
    /// </summary>
    public ProtocolType Type
    {
      get
      { 
        using (new ReaderLock(SyncRoot))
          return m_type; 
      }
    }

    /// <summary>
    /// Payload following this protocol.
    /// </summary>
    public Packet Payload
    {
      get 
      {
        using (new ReaderLock(SyncRoot))
          return m_payload; 
      }
      set
      {
        Packet oldPayload;
        Packet newPayload;
        using (new WriterLock(SyncRoot))
        {
          // Assigning the same reference returns early without raising an event.
          if (m_payload == value)
            return;
          oldPayload = m_payload;
          newPayload = value;
          SetPayload(value);
        }

        // The event carries both the old and the new payload and is raised on the root outside the
        // lock, after SetPayload has already re-parented both of them.
        EncapsulationChangedArg arg = new EncapsulationChangedArg(this,
          eEncapsulationChangeType.kChangeValue,
          "Payload", oldPayload, newPayload);
        GetRootProtocol().OnEncapsulationChanged(this, arg);
      }
    }

    /// <summary>
    /// 
    /// </summary>
    public ulong PacketIndex
    {
      get
      {
        using (new ReaderLock(SyncRoot))
          return m_packetIndex;
      }
      set
      {
        using (new WriterLock(SyncRoot))
        {
          // The index must be below PacketCount, and reading PacketCount may first compute the
          // count. With a count of 4, indices 0 to 3 are accepted and 4 throws.
          if (value >= PacketCount)
            throw new IndexOutOfRangeException("Packet index out of range.");

          SetPacketIndex(value);
        }
      }
    }

    /// <summary>
    /// Starts from the root so that every layer in the stack holds the same index. Only the root's
    /// status, length and offset flags are cleared, because those are the flags that Length and
    /// ValidatePacketStatus check.
    /// </summary>
    private void SetPacketIndex(ulong index)
    {
      ProtocolPacket p = GetRootProtocol();
      ProtocolPacket[] protocols = p.GetProtocols();
      foreach (ProtocolPacket protocol in protocols)
        protocol.m_packetIndex = index;

      p.m_packetValid = false;
      p.m_lengthValid = false;
      p.m_offsetValid = false;
    }

    /// <summary>
    /// 
    /// </summary>
    public ulong PacketCount
    {
      get
      {
        using (new ReaderLock(SyncRoot))
        {
          ProtocolPacket p = GetRootProtocol();
          // A zero count means "not computed yet": PacketCounter takes the largest value count of
          // any field in the stack, so fields with 3 and 5 values give 5. A stored index that no
          // longer fits is clamped to count - 1, or to 0 when the count is 0. A true count of 0 is
          // therefore recounted on every read.
          if (p.m_packetCount == 0)
          {
            PacketCounter pc = new PacketCounter(p);
            p.m_packetCount = pc.Count;
            // re-check index value
            if (p.PacketIndex >= pc.Count)
            {
              if (pc.Count > 0)
                SetPacketIndex(pc.Count - 1);
              else
                SetPacketIndex(0);
            }
          }
          return p.m_packetCount;
        }
      }
    }
    
    /// <summary>
    /// Is Packet Removed or invalid.
    /// </summary>
    public bool PacketRemoved
    {
      get
      {
        using (new ReaderLock(SyncRoot))
        {
          // Status is recomputed on the root when needed, and the root's packet-removed flag is
          // returned.
          return ValidatePacketStatus().m_packetRemoved;
        }
      }
    }

    /// <summary>
    /// 
    /// </summary>
    public bool ProtocolRemovedFromPacket
    {
      get
      {
        using (new ReaderLock(SyncRoot))
        {
          // Unlike PacketRemoved, this returns this layer's own flag, which CalcPacketStatus sets
          // on the protocol that owns a field whose value marks protocol removal.
          ValidatePacketStatus();
          return m_packetProtocolRemoved;
        }
      }
    }

    /// <summary>
    /// 
    /// </summary>
    public MVValueSequence RxIdValue
    {
      get
      {
        return m_rxidValue;
      }
      set
      {
         // Follows the same pattern as the Payload setter: no event when the reference is
         // unchanged, and otherwise an event named "RxIdValue" raised on the root outside the
         // lock. The getter reads the field without locking.
         MVValueSequence oldVal;
         MVValueSequence newVal;
         using (new WriterLock(SyncRoot))
         {
           if (m_rxidValue == value)
             return;

           oldVal = m_rxidValue;
           newVal = value;
           m_rxidValue = value;
         }
         EncapsulationChangedArg arg = new EncapsulationChangedArg(this,
           eEncapsulationChangeType.kChangeValue, "RxIdValue", oldVal, newVal);
         GetRootProtocol().OnEncapsulationChanged(this, arg);
      }
    }

    /// <summary>
    /// 
    /// </summary>
    public MVValueSequence TrafficGroupValue
    {
      get
      {
        return m_tgValue;
      }
      set
      {
        // Same pattern as RxIdValue, with the property name "TrafficGroupValue" in the event.
        MVValueSequence oldVal;
        MVValueSequence newVal;
        using (new WriterLock(SyncRoot))
        {
          if (m_tgValue == value)
            return;

          oldVal = m_tgValue;
          newVal = value;
          m_tgValue = value;
        }
        EncapsulationChangedArg arg = new EncapsulationChangedArg(this,
          eEncapsulationChangeType.kChangeValue, 
          "TrafficGroupValue", oldVal, newVal);
        
        GetRootProtocol().OnEncapsulationChanged(this, arg);
      }
    }

    /// <summary>
    /// A plain field access with no lock and no event; _Load and Clone maintain this value
    /// separately.
    /// </summary>
    public DynamicFieldFlowDescriptor FlowDescriptor
    {
      get { return m_flowDescriptor; }
      set { m_flowDescriptor = value; }
    }
    public DynamicFieldsProviderInfo DynamicFieldsProviderInfo
    {
      get { return m_dynamicFieldsProviderInfo; }
      set { m_dynamicFieldsProviderInfo = value; }
    }
    /// <summary>
    /// Returns the same dictionary as the DynamicFieldTrackers property, or null when no tracker
    /// has been loaded. _Load adds trackers to the root's dictionary, not to the nested protocol's.
    /// </summary>
    public Dictionary<string, DynamicFieldTracker> GetDynamicFieldTrackers()
    {
      return m_dynamicFieldTrackers;
    }

    public Dictionary<string, DynamicFieldTracker> DynamicFieldTrackers
    {
      get { return m_dynamicFieldTrackers;}
      set { m_dynamicFieldTrackers = value; }
    }

    /// <summary>
    /// Returns null both when the dictionary is absent and when the id is missing, since
    /// TryGetValue leaves tracker null on a miss.
    /// </summary>
    public DynamicFieldTracker FindDynamicFieldTracker(string id)
    {
      if (m_dynamicFieldTrackers != null)
      {
        DynamicFieldTracker tracker;
        m_dynamicFieldTrackers.TryGetValue(id, out tracker);
        return tracker;
      }
      return null;
    }

    public IFrameType FrameType
    {
      get { 
        using (new ReaderLock(SyncRoot))
          return m_frameType; 
      }
      set
      {
        // Changing the frame type clears only this instance's flags; the root's flags, which
        // Length checks, are left as they are.
        using (new WriterLock(SyncRoot))
        {
          m_offsetValid = false;
          m_lengthValid = false;
          m_frameType = value;
        }
      }
    }

    /// <summary>
    /// Counts the ancestors that have the same type. For a stack X → Y → X, the inner X gets 1 and
    /// the outer X gets 0.
    /// </summary>
    public int GetProtocolIndex()
    {
      int nProtocolIndex = 0;
      for (ProtocolPacket p = Parent as ProtocolPacket; p != null; p = p.Parent as ProtocolPacket)
        if (p.Type == Type)
          nProtocolIndex++;
      return nProtocolIndex;
    }

    /// <summary>
    /// 
    /// </summary>
    public string EncapsulationId
    {
      get
      {
        // Combines the type name with the same-type index, so the second X in a stack yields
        // "X:1".
        return string.Format("{0}:{1}", Type.Name, GetProtocolIndex());
      }
    }

    /// <summary>
    /// Overwrites the id directly; Clone, by contrast, copies the id into the new instance's field.
    /// </summary>
    public void SetId(Guid id)
    {
      using (new WriterLock(SyncRoot))
        m_id = id;
    }

    /// <summary>
    /// Removes this Protocol from stack and updates the inner structures.
    /// </summary>
    /// <returns style="pre">
    /// <paramref>Removed Payload of this protocol.</paramref>
    /// </returns>
    public Packet RemoveProtocol()
    {
      // Splices this layer out of the stack. When there is a parent, its payload becomes this
      // layer's payload; SetPayload clears this layer's parent link and re-parents the payload. At
      // the root, the payload is detached and becomes a standalone root. This layer still
      // references its old payload afterwards.
      Packet removedPayload = null;
      ProtocolPacket parent = null;
      using (new WriterLock(SyncRoot))
      {
        removedPayload = Payload;
        parent = Parent;
        if (parent != null)
          parent.SetPayload(Payload);
        else if (removedPayload != null)
          removedPayload.m_parent = null;
      }
      
      // The kRemoved event goes to the parent's root. When this layer was the root it goes to this
      // layer itself, whose subscribers were the stack's subscribers.
      EncapsulationChangedArg arg = new EncapsulationChangedArg(parent, 
        eEncapsulationChangeType.kRemoved, "Payload", this, removedPayload);
      if (parent != null)
        parent.GetRootProtocol().OnEncapsulationChanged(this, arg);
      else
        this.OnEncapsulationChanged(this, arg);

      return removedPayload;
    }

    /// <summary>
    /// Insert a protocol before this protocol in stack.
    /// </summary>
    /// <param name="protocol"></param>
    public void InsertProtocolBefore(ProtocolPacket protocol)
    {
      // The inserted protocol's chain is captured before it is linked. protocol.SetPayload(this)
      // then replaces whatever payload it had with this layer.
      ProtocolPacket parent = null;
      ProtocolPacket[] protocols = protocol.GetProtocols();
      int count = protocols.Length;

      using (new WriterLock(SyncRoot))
      {
        parent = Parent;
        // Linking is done in this order: the new protocol adopts this layer first, then the old
        // parent adopts the new protocol. With no parent, the new protocol becomes the stack's
        // root.
        protocol.SetPayload(this);
        if (parent != null)
          parent.SetPayload(protocol);
      }
      
      EncapsulationChangedArg arg = new EncapsulationChangedArg(parent, 
        eEncapsulationChangeType.kInserted, "Payload", this, protocol);
      ProtocolPacket rootProtocol = null;
      if (parent != null)
      {
        rootProtocol = parent.GetRootProtocol();
        parent.GetRootProtocol().OnEncapsulationChanged(this, arg);
      }
      else
      {
        rootProtocol = protocol;
        OnEncapsulationChanged(this, arg);
      }
      // After the main kInserted event, one more kInserted event is raised for each further
      // protocol in the captured chain, pairing each with its predecessor. A lone protocol has a
      // count of 1 and produces no extra events.
      for (int i = 1; i < count; i++)
      {
        arg = new EncapsulationChangedArg(protocols[i-1],
          eEncapsulationChangeType.kInserted, "Payload", null, protocols[i]);
        rootProtocol.OnEncapsulationChanged(protocol, arg);
      }
    }

    /// <summary>
    /// Insert a protocol after this protocol in stack.
    /// </summary>
    /// <param name="protocol"></param>
    public void InsertProtocolAfter(ProtocolPacket protocol)
    {
      // Inserts after this layer: this layer's payload becomes the new protocol, and the new
      // protocol takes over the old payload.
      Packet oldPayload = null;
      ProtocolPacket[] protocols = protocol.GetProtocols();
      int count = protocols.Length;

      using (new WriterLock(SyncRoot))
      {
        // The first SetPayload clears the old payload's parent link because it pointed at this
        // layer; the second sets that link to the inserted protocol.
        oldPayload = Payload;
        SetPayload(protocol);

        protocol.SetPayload(oldPayload);
      }
      EncapsulationChangedArg arg = new EncapsulationChangedArg(this,
        eEncapsulationChangeType.kInserted, "Payload", oldPayload, protocol);
      GetRootProtocol().OnEncapsulationChanged(this, arg);

      // As in InsertProtocolBefore, each further protocol in the inserted protocol's captured
      // chain gets its own kInserted event, raised on the root.
      for (int i = 1; i < count; i++)
      {
        arg = new EncapsulationChangedArg(protocols[i - 1],
          eEncapsulationChangeType.kInserted, "Payload", null, protocols[i]);
        GetRootProtocol().OnEncapsulationChanged(protocol, arg);
      }
    }

    /// <summary>
    /// Replaces a protocol instance 
    /// </summary>
    /// <param name="protocol"></param>
    public void ReplaceProtocol(ProtocolPacket protocol)
    {
      ReplaceProtocol(protocol, false);
    }
   
    /// <summary>
    /// Replaces a protocol instance 
    /// </summary>
    /// <param name="protocol"></param>
    /// <param name="fully"></param>
    public void ReplaceProtocol(ProtocolPacket protocol, bool fully)
    {
      // With fully false, the new protocol takes over this layer's payload and drops its own
      // chain. With fully true, it keeps its own payload chain. In both cases the parent, if any,
      // now points at the new protocol.
      ProtocolPacket[] protocols = protocol.GetProtocols();
      int count = protocols.Length;
      ProtocolPacket parent = null;
      using (new WriterLock(SyncRoot))
      {
        parent = Parent;
        // With fully true, this layer's payload stays attached to this detached layer.
        if (!fully)
          protocol.SetPayload(Payload);
        if (parent != null)
          parent.SetPayload(protocol);
      }

      EncapsulationChangedArg arg = new EncapsulationChangedArg(parent,
          eEncapsulationChangeType.kReplaced, "Payload", this, protocol);
      ProtocolPacket rootProtocol = null;
      if (parent != null)
      {
        parent.GetRootProtocol().OnEncapsulationChanged(this, arg);
        rootProtocol = parent.GetRootProtocol();
      }
      else
      { 
        OnEncapsulationChanged(this, arg);
        rootProtocol = protocol;
      }
      // Extra kInserted events are raised for the new protocol's captured chain, on the root with
      // the root as sender. Without a parent, the root is the new protocol itself.
      for (int i = 1; i < count; i++)
      {
        arg = new EncapsulationChangedArg(protocols[i - 1],
          eEncapsulationChangeType.kInserted, "Payload", null, protocols[i]);
        rootProtocol.OnEncapsulationChanged(rootProtocol, arg);
      }
    }

    /// <summary>
    /// This function is used to obtain the first protocol in a sequence of payloads.
    /// The first protocol is the highest-layer parent protocol, such as Ethernet.
    /// </summary>
    /// <returns>The first protocol in a sequence of payloads. Returns "null" if the sequence does not contain any protocols. Otherwise, it returns the highest-layer protocol because payloads are encapsulated inside protocols. For example, if an HTTP is encapsulated in TCP over IP, the HTTP payload returns the TCP payload among other protocols, and the TCP payload returns the IP payload. The IP payload returns the Ethernet payload, and the Ethernet payload has a "null" parent protocol.</returns>
    public ProtocolPacket GetRootProtocol()
    {
      // Follows Parent links upward until there is none. The lock is taken only on this instance,
      // not on each ancestor.
      using (new ReaderLock(SyncRoot))
      {
        ProtocolPacket p = this;
        while (p.Parent != null)
          p = p.Parent as ProtocolPacket;
        return p;
      }
    }

    /// <summary>
    /// Returns the list of instantiated protocols overhead.
    /// </summary>
    /// <returns>An array of ProtocolPacket objects.</returns>
    public ProtocolPacket[] GetProtocols()
    {
      // Collects this layer and each nested ProtocolPacket payload, stopping at the first payload
      // that is not a protocol. The array therefore always starts with this layer; called on a
      // non-root, it holds only the tail of the stack.
      using (new ReaderLock(SyncRoot))
      {
        List<ProtocolPacket> list = new List<ProtocolPacket>();
        for (ProtocolPacket p = this; p != null; 
          p = p.Payload as ProtocolPacket)
          list.Add(p);

        return list.ToArray();
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public override byte[] AsByteArray()
    {
      using (new ReaderLock(SyncRoot))
      {
        // Length is in bits, and integer division drops any trailing partial byte: 100 bits give a
        // 12-byte array. Reading Length may trigger a length calculation on the root.
        byte[] array = new byte[Length / 8];
        CopyTo(array, 0);
        return array;
      }
    }

    public int CopyTo(byte[] array, int startByte)
    {
      // The whole array is zeroed, including any bytes before startByte. BinaryFiller then starts
      // at bit startByte * 8, and the method returns the number of bytes it filled.
      Array.Clear(array, 0, array.Length);

      BinaryFiller filler = new BinaryFiller(array, startByte * 8);
      Fill(filler);
      return filler.FilledBytes;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="raw"></param>
    /// <returns></returns>
    public string GetEncapsulationName(bool raw)
    {
      // Only protocols that cannot be deleted are named unless raw is true. For
      // A(kept).B(deletable).C(kept) the result is "A.C". When no protocol qualifies, the first
      // protocol's name is used, and the extended key brackets are appended at the end.
      StringBuilder sb = new StringBuilder();
      ProtocolPacket[] protocols = GetProtocols();
      foreach (ProtocolPacket p in protocols)
      {
        if (raw || !p.CanBeDeleted)
        {
          if (sb.Length != 0)
            sb.Append('.');
          sb.Append(p.Type.Name);
        }
      }

      // This fallback keeps the name from being empty for a stack made only of deletable
      // protocols.
      if (sb.Length == 0 && protocols.Length > 0)
        sb.Append(protocols[0].Type.Name);

      // GetExtendedKey walks every field of the stack, and this line calls it twice.
      if (GetExtendedKey() != string.Empty)
        sb.Append(GetExtendedKey());
      
      return sb.ToString();
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="raw"></param>
    /// <returns></returns>
    public string GetEncapsulationDisplayName(bool raw)
    {
      StringBuilder sb = new StringBuilder();
      ProtocolPacket[] protocols = GetProtocols();
      foreach (ProtocolPacket p in protocols)
      {
        if (raw || !p.CanBeDeleted)
        {
          if (sb.Length != 0)
            sb.Append('.');
          sb.Append(p.Type.DisplayName.Trim());
        }
      }

      if (sb.Length == 0 && protocols.Length > 0)
        sb.Append(protocols[0].Type.DisplayName.Trim());
      // The display variant trims display names and builds the extended key from display names,
      // not internal names.
      string extendedKey = GetExtendedKey(true);
      if(extendedKey.Length > 0)
        sb.Append(extendedKey);

      return sb.ToString();
    }

    public string GetExtendedKey()
    {
      return GetExtendedKey(false);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public string GetExtendedKey(bool useDisplayname)
    {
      // Each field in the traversal whose type has ExtendedEncapsKey adds one bracketed name, in
      // visit order: two such fields named a and b give "[a][b]", and none gives an empty string.
      string key = string.Empty;
      SetExtendedKeyFinder f = new SetExtendedKeyFinder(this, useDisplayname);
      foreach (string s in f.Result)
        key += "[" + s + "]";
      return key;
    }


    /// <summary>
    /// 
    /// </summary>
    internal override void _PostLoad()
    {
      // Post-load runs on the header, then the footer, then the payload, so it recurses down the
      // chain after the whole tree has been loaded.
      if (Header != null)
        Header._PostLoad();

      if (Footer != null)
        Footer._PostLoad();

      if (Payload != null)
        Payload._PostLoad();
    }

    /// <summary>
    /// This convenience class allows you to load a protocol from an XML structure.
    /// </summary>
    /// <param name="root">The XML structure to load from</param>
    internal override void _Load(IxXmlNode root, eSerializationOptions options)
    {
      // All cached and per-load state is reset first, so nothing computed from earlier contents
      // survives a reload.
      using (new WriterLock(SyncRoot))
      {
        m_lengthValid = false;
        m_offsetValid = false;
        m_packetCount = 0;
        m_packetValid = false;
        m_packetIndex = 0;
        m_rxidValue = null;
        m_tgValue = null;
        m_flowDescriptor = null;
        m_dynamicFieldsProviderInfo = null;
        m_fieldsMap = null;

        if (root.NodeName != "protocol")
          throw new ParsingException("Xml node must be <protocol>");

        // Without a sourceTemplateId, the type is looked up by the "name" attribute, and unknown
        // names fall back to "custom". With one, the text after ".file." is the template name:
        // "interface.trafficTemplate.file.X" gives "X", the same form that Save writes.
        string str = IxXmlNode.Intern(root.GetAttribute("sourceTemplateId"));
        ProtocolType pt;

        if (str == string.Empty)
        {
          LayerInfo.EnsureLoaded();
          string name = root.GetAttribute("name");
          pt = ProtocolType.GetProtocolType(name);
          if (pt == null)
          {
            pt = ProtocolType.GetProtocolType("custom");
          }
        }
        else
        {
          int i;
          // A template id without ".file.", or one naming a template that cannot be found, throws
          // ParsingException instead of falling back.
          i = str.IndexOf(".file.");
          if (i < 0)
            throw new ParsingException(string.Format("Incorrect template definition: {0}", str));
          i += ".file.".Length;

          string tmp = str.Substring(i);
          pt = ProtocolType.GetProtocolType(tmp);

          if (pt == null)
            throw new ParsingException(string.Format("Unable to find template: {0}", tmp));
        }
        // A missing template file is not fatal: the "custom" placeholder is used instead and the
        // error is recorded. The field nodes that follow are then skipped.
        try
        {
          Init(pt);
        } catch (ProtocolTemplateFileNotFound ex)
        {
          LayerInfo.EnsureLoaded();
          pt = ProtocolType.GetProtocolType("custom");
          m_errorLoadingType = true;
          m_loadErrorMessage = "Unable to locate " + ex.FileName + ". Replacing with Placeholder Custom template";
          Init(pt);
        }

        // Only the literal value "false" makes the protocol non-deletable.
        m_canBeDeleted = root.GetAttribute("delete") != "false";
        string id = root.GetAttribute("nodeId");
        // An id containing '-' is parsed as a Guid, and a malformed value throws from the Guid
        // constructor. Any other value gets a fresh Guid.
        m_id = id.IndexOf('-') != -1 ? new Guid(id) : Guid.NewGuid();

        List<IxXmlNode> headers = new List<IxXmlNode>();
        List<IxXmlNode> footers = new List<IxXmlNode>();


        // Field nodes before <payload> belong to the header and nodes after it to the footer. This
        // matches Save, which writes header fields, then the payload node, then footer fields.
        bool inFooterPart = false;
        // Only this instance's tracker dictionary is cleared; trackers read below are added to the
        // root's dictionary.
        m_dynamicFieldTrackers = null;
        m_instanceLookups.Clear();
        foreach (IxXmlNode child in root.ChildrenSafe)
        {
          if (FieldBaseInfo.IsFieldBaseNode(child.NodeName))
          {
            if (!m_errorLoadingType)
            {
              if (inFooterPart)
                footers.Add(child);
              else
                headers.Add(child);
            }
          }
          else if (child.NodeName == "payload")
          {
            inFooterPart = true;
            // The payload is loaded, recursively, during this loop, before this layer's own header
            // and footer fields are applied.
            LoadPayload(child, options);
          }
          else if (child.NodeName == "__rxid")
          {
            m_rxidValue = FieldBase.GetMVValue(child);
          }
          else if (child.NodeName == "__tg")
          {
            m_tgValue = FieldBase.GetMVValue(child);
          }
          else if (child.NodeName == "__fd")
          {
            MVValueSequence val = FieldBase.GetMVValue(child);
            m_flowDescriptor = new DynamicFieldFlowDescriptor("MPLS Flow Descriptor", val);
          }
          else if (child.NodeName == "lookup")
          {
            // A lookup node with no children and no nodeId is ignored.
            if (child.HasChildren || child.HasAttribute("nodeId"))
            {
              int length = InstanceLookup.GetMvLength(child);
              InstanceLookupInfo info = new InstanceLookupInfo(0, Type, null, length);
              InstanceLookup lookup = new InstanceLookup(info, this, null);
              lookup._Load(child, options);
              m_instanceLookups.Add(lookup);
            }
          }
          else if (child.NodeName == "metaData")
          {
            string type = child.GetAttribute("type");

            if (type == "dynamicFieldTracker")
            {
              // Metadata is stored on the root. For a nested protocol, GetRootProtocol reaches the
              // outer stack because LoadPayload attaches the protocol before loading it.
              // Dictionary.Add throws when two trackers share an Id.
              if (GetRootProtocol().DynamicFieldTrackers == null)
                GetRootProtocol().DynamicFieldTrackers = new Dictionary<string, DynamicFieldTracker>();
              DynamicFieldTracker dft = DynamicFieldTracker.CreateFromXml(child);
              GetRootProtocol().GetDynamicFieldTrackers().Add(dft.Id, dft);
            }
            else if (type == "flowDescriptor")
            {
              // For the flow descriptor and the provider info, the first metadata node seen in the
              // stack is kept and later ones are ignored.
              if (GetRootProtocol().FlowDescriptor == null)
                GetRootProtocol().FlowDescriptor = DynamicFieldFlowDescriptor.CreateFromXml(child);
            }
            else if (type == "dynamicFieldsProviderInfo" && GetRootProtocol().DynamicFieldsProviderInfo == null)
            {
              GetRootProtocol().DynamicFieldsProviderInfo = DynamicFieldsProviderInfo.CreateFromXml(child);
            }
          }
        }

        // A header node named "translatorTag" whose name does not match a header field becomes a
        // translator tag. It is loaded and then removed from the header list, and the i-- keeps
        // the index on the node that moves into the removed slot.
        m_translatorTags.Clear();
        for (int i = 0; i < headers.Count; i++)
        {
          IxXmlNode child = headers[i];
          if (child.NodeName == "translatorTag")
          {
            string name = child.GetAttribute("name");
            // An unnamed tag is named "AtmL2Header" when its first child has that node name;
            // otherwise it takes its own node name.
            if (name == string.Empty)
            {
              IxXmlNode n = child.FirstChild;
              if (n != null && n.NodeName == "AtmL2Header")
                name = "AtmL2Header";
              else
                name = child.NodeName;
            }
            // A tag name that matches a real header field is left in the list and loaded as a
            // header field. An unknown tag name gets a generic TranslatorTagInfo for this type.
            if (Header.Type.GetFieldInfo(name) == null)
            {
              TranslatorTagInfo ti = Type.FindTranslatorTag(name);
              if (ti == null)
                ti = new TranslatorTagInfo(Type);
              TranslatorTag tag = new TranslatorTag(ti, this, null);
              tag.Load(child, options);
              m_translatorTags.Add(tag);
              headers.RemoveAt(i--);
            }
          }
        }

        // A header not defined in the template receives all remaining header nodes as children,
        // because Save flattens such a header's fields. A template-defined header is loaded from
        // the first node only.
        if (Header != null && headers.Count > 0)
        {
          if (!Header.Type.DefinedInTemplate)
            Header._LoadChildren(headers, options, false);
          else
            Header._Load(headers[0], options);
        }

        // The footer follows the same rule as the header; a footer that is not template-defined is
        // treated as a FieldStruct.
        if (Footer != null && footers.Count > 0)
        {
          if (!Footer.Type.DefinedInTemplate)
            ((FieldStruct)Footer)._LoadChildren(footers, options, false);
          else
            Footer._Load(footers[0], options);
        }
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="ostream"></param>
    public void Save(Stream ostream, eSerializationOptions options)
    {
      // Writes the XML tree as UTF-8 without a byte-order mark.
      using (XmlTextWriter writer =
        new XmlTextWriter(ostream, new System.Text.UTF8Encoding(false)))
      {
        IxXmlNode root = GetAsIxXmlNode(options);
        root.Write(writer);
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="options"></param>
    /// <returns></returns>
    public override IxXmlNode Save(eSerializationOptions options)
    {
      using (new ReaderLock(SyncRoot))
      {
        // Attributes carry the type identity, and sourceTemplateId uses the ".file." form that
        // _Load parses back. The node id is written unless kExcludeIds is set, and reading Id can
        // assign one at this point.
        IxXmlNode root = IxXmlNode.Create("protocol");
        root.SetAttribute("name", Type.Name);
        root.SetAttribute("displayName", Type.DisplayName);
        root.SetAttribute("standard", Type.Standard);
        root.SetAttribute("sourceTemplateId", "interface.trafficTemplate.file." + Type.TemplateName);
        if (!m_canBeDeleted)
          root.SetAttribute("delete", "false");

        if ((options & eSerializationOptions.kExcludeIds) == 0)
          root.SetAttribute("nodeId", XmlConvert.ToString(Id));

        foreach (TranslatorTag tag in m_translatorTags)
        {
          IxXmlNode node = tag.Save(options);
          root.AddChildInBack(node);
        }

        foreach (InstanceLookup lookup in m_instanceLookups)
        {
          IxXmlNode node = lookup.Save(options);
          root.AddChildInBack(node);
        }

        // The __rxid and __tg nodes are written only when multi-values are requested, each
        // wrapping the XML form of its value sequence.
        if (m_rxidValue != null &&
            (options & eSerializationOptions.kIncludeMultiValues) != 0)
        {
          IxXmlNode rxidNode = IxXmlNode.Create("__rxid");
          IxXmlMVWriter w = new IxXmlMVWriter();
          MVXml.GenerateXml(w, m_rxidValue);
          IxXmlNode mv = w.GetResult();
          rxidNode.AddChildInBack(mv);
          root.AddChildInBack(rxidNode);
        }

        if (m_tgValue != null &&
            (options & eSerializationOptions.kIncludeMultiValues) != 0)
        {
          IxXmlNode tgNode = IxXmlNode.Create("__tg");
          IxXmlMVWriter w = new IxXmlMVWriter();
          MVXml.GenerateXml(w, m_tgValue);
          IxXmlNode mv = w.GetResult();
          tgNode.AddChildInBack(mv);
          root.AddChildInBack(tgNode);
        }

        if(m_flowDescriptor != null)
          root.AddChildInBack(m_flowDescriptor.CreateXml(options));
        if (m_dynamicFieldsProviderInfo != null)
          root.AddChildInBack(m_dynamicFieldsProviderInfo.CreateXml(options));
        if (m_dynamicFieldTrackers != null)
        {
          foreach (DynamicFieldTracker dft in m_dynamicFieldTrackers.Values)
            root.AddChildInBack(dft.CreateXml(options));
        }

        // A template-defined header is saved as one node. Otherwise its fields are written
        // directly under <protocol>, which _LoadChildren reverses on load.
        if (m_header.Type.DefinedInTemplate)
          root.AddChildInBack(m_header.Save(options));
        else
        {
          foreach (FieldBase field in m_header.Fields)
            root.AddChildInBack(field.Save(options));
        }

        // Every protocol node gets exactly one <payload> child, holding either the next protocol
        // or the final payload, and Payload is expected to be non-null here.
        IxXmlNode payload = IxXmlNode.Create("payload");
        root.AddChildInBack(payload);
        payload.SetAttribute("name", Type.PayloadName);
        payload.SetAttribute("displayName", Type.PayloadDisplayName);
        payload.AddChildInBack(Payload.Save(options));

        if (m_footer != null)
        {
          if (m_footer.Type.DefinedInTemplate)
            root.AddChildInBack(m_footer.Save(options));
          else
          {
            FieldStruct fStruct = m_footer as FieldStruct;
            foreach (FieldBase field in fStruct.Fields)
              root.AddChildInBack(field.Save(options));
          }
        }

        return root;
      }
    }

    public override void Save(BinaryWriter writer, eSerializationOptions options)
    {
      using (new ReaderLock(SyncRoot))
      {
        // The binary layout is the int 2, the type name, the deletable flag, the payload, the
        // tags, the lookups, the header and the optional footer. Unlike the XML form, the payload
        // comes before the header.
        writer.Write(2);
        writer.Write(Type.Name);
        writer.Write(m_canBeDeleted);
        Payload.Save(writer, options);
        foreach (TranslatorTag tag in m_translatorTags)
          tag.Save(writer, options);
        foreach (InstanceLookup lookup in m_instanceLookups)
          lookup.Save(writer, options);
        m_header.Save(writer, options);
        if (m_footer != null)
          m_footer.Save(writer, options);
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public IxXmlNode GetAsIxXmlNode(eSerializationOptions options)
    {
      return Save(options);
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public string GetAsXmlText()
    {
      // The default text form includes multi-values, GetAsXmlTextNoMV passes kNoMultiValues, and
      // GetAsXmlTextNoIds passes kExcludeIds.
      return GetAsIxXmlNode
        (eSerializationOptions.kIncludeMultiValues).Dump();
    }

    public string GetAsXmlTextNoMV()
    {
      return GetAsIxXmlNode(eSerializationOptions.kNoMultiValues).Dump();
    }

    public string GetAsXmlTextNoIds()
    {
      return GetAsIxXmlNode(eSerializationOptions.kExcludeIds).Dump();
    }

    /// <summary>
    /// invokes (recursively) the given callback for all protocol members
    /// </summary>
    /// <param name="callback">delegate to call on each field</param>
    /// <returns>last callback return value</returns>
    public bool ForeachFieldBase(ForeachFieldHandler callback)
    {
      // Visit order is as follows. Each tag gets the callback and is then descended into; lookups
      // get the callback only; the header and its fields follow; then the whole nested protocol
      // chain; and the footer comes last. Inner layers therefore sit between a layer's header and
      // footer, which is wire order. A false from any callback ends the walk and is returned. A
      // terminal PayloadPacket is not visited.
      using (new ReaderLock(SyncRoot))
      {
        bool result = true;
        foreach (TranslatorTag tag in m_translatorTags)
        {
          result = callback(tag);
          if (result)
            result = tag.ForeachFieldBase(callback);
          if (!result)
            break;
        }
        if (result)
        foreach (InstanceLookup lookup in m_instanceLookups)
        {
          result = callback(lookup);
          if (!result)
            break;
        }
       
        if (result == true && Header != null)
        {
          result = callback(Header);
          if (result)
            result = Header.ForeachFieldBase(callback);
        }

        // Recursing here, rather than after the footer, is what puts inner-layer fields before
        // this layer's footer. CalculateOffsets and FieldFinderByOffset depend on that order.
        if (result == true && Payload is ProtocolPacket)
          result = ((ProtocolPacket)Payload).ForeachFieldBase(callback);

        if (result == true && Footer != null)
        {
          result = callback(Footer);
          if (result)
            result = Footer.ForeachFieldBase(callback);
        }
        return result;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public List<Field> GetFields() 
    {
      // Returns every Field, but not container-only FieldBase objects, from this layer downward,
      // in ForeachFieldBase order.
      return new FieldsGetter(this).Result;
    }

    public List<Field> GetTrackedFields() 
    {
      // Returns only the fields with TrackingEnabled set; ClearReadOnlyAndTracking clears that
      // flag.
      return new TrackedFieldsGetter(this).Result;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public List<Guid> GetAllIds()
    {
      // Protocol ids come first, from this layer down, and reading them can assign ids. They are
      // followed by the id of every visited FieldBase, including containers, tags and lookups.
      using (new ReaderLock(SyncRoot))
      {
        List<Guid> list = new List<Guid>();

        ProtocolPacket[] protocols = GetProtocols();
        foreach (ProtocolPacket p in protocols)
          list.Add(p.Id);

        // IdsGetter appends into the list passed to it, so creating it is enough and its result is
        // not read.
        new IdsGetter(this, list);
        
        return list;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="id"></param>
    /// <returns></returns>
    public FieldBase FindField(Guid id)
    {
      // A writer lock is taken because the cache may be built here. The first call walks the stack
      // with FieldFinder, which records every visited field in m_fieldsMap.
      using (new WriterLock(SyncRoot))
      {
        FieldBase fb = null;
        if (m_fieldsMap == null)
        {
          m_fieldsMap = new Dictionary<Guid, FieldBase>();
          new FieldFinder(this, Guid.Empty);
        }

        m_fieldsMap.TryGetValue(id, out fb);

        if (fb != null)
          return fb;

        // On a cache miss, a second full walk looks for the id. It also adds any entries that were
        // missing, and it returns null if the id is still not found.
        return new FieldFinder(this, id).FoundField;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="containerRef"></param>
    /// <returns></returns>
    public Field FindField(string containerRef)
    {
      // Returns the first Field whose ContainerRef matches; an empty reference returns null
      // without walking.
      ContainerRefFinder f = new ContainerRefFinder(this, containerRef);
      return f.FoundField;
    }

    public Field FindFieldByDynamicId(string dynamicFieldId)
    {
      DynamicFieldFinder f = new DynamicFieldFinder(this, dynamicFieldId);
      return f.FoundField;
    }

    public FieldBase[] FindFields(string fieldTypeId)
    {
      List<FieldBase> result = new List<FieldBase>();
      int i = 0;
      while (true)
      {
        // The loop index is the protocol index, so this takes the matching field from the first,
        // second, third… protocol of the named type. It stops at the first index that yields
        // nothing: with three X layers where the second has no such field, only the first is
        // returned.
        FieldBase f = FindField(fieldTypeId, i++);
        if (f == null)
          break;
        result.Add(f);
      }
      return result.ToArray();
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="fieldTypeId"></param>
    /// <param name="protocolIndex"></param>
    /// <param name="useFullName"></param>
    /// <returns></returns>
    public FieldBase FindField(string fieldTypeId, 
      int protocolIndex, bool useFullName)
    {
      using (new ReaderLock(SyncRoot))
      {
        FieldBase fb = null;

        // The id must contain a dot, and the text before the first dot is the protocol type name.
        // Without useFullName, only the text after the last dot is matched against field type
        // names: "X.a.b" looks for a field named "b" in protocol X. With useFullName, the whole
        // string is compared to the field type Id.
        int index = fieldTypeId.IndexOf('.');
        if (index < 0)
          return null;

        string protocolName = fieldTypeId.Substring(0, index);
        if (!useFullName)
        {
          index = fieldTypeId.LastIndexOf('.');
          if (index >= 0)
            fieldTypeId = fieldTypeId.Substring(index + 1);
        }

        ProtocolPacket[] protocols = GetProtocols();
        ProtocolPacket protocol = null;

        // protocolIndex selects the n-th protocol of that name, counting from 0 and starting at
        // this layer; an index past the last one gives null.
        foreach (ProtocolPacket p in protocols)
        {
          if (p.Type.Name == protocolName)
          {
            if (protocolIndex == 0)
            {
              protocol = p;
              break;
            }

            protocolIndex -= 1;
            continue;
          }          
        }

        if (protocol != null)
        {
          // The walk starts at the chosen protocol, and fields owned by deeper layers are skipped,
          // so only that protocol's own fields can match.
          FieldFinderByName fg = new FieldFinderByName(protocol, 
            fieldTypeId, useFullName);
          fb = fg.FoundField;
        }

        return fb;
      }
    }

    public FieldBase FindField(string fieldTypeId, int protocolIndex)
    {
      return FindField(fieldTypeId, protocolIndex, false);
    }

    public FieldBase FiendFieldByIdEndsWidth(string protocolname, 
      string idEndsWidth)
    {
      using (new ReaderLock(SyncRoot))
      {
        FieldBase fb = null;

        ProtocolPacket[] protocols = GetProtocols();
        ProtocolPacket protocol = null;

        // Only the first protocol with the given type name is searched; the first of its fields
        // whose type Id ends with the given text is returned.
        foreach (ProtocolPacket p in protocols)
        {
          if (p.Type.Name == protocolname)
          {
            protocol = p;
            break;
          }
        }

        if (protocol != null)
        {
          FieldFinderByIdEndsWidth fg = 
            new FieldFinderByIdEndsWidth(protocol, idEndsWidth);
          fb = fg.FoundField;
        }

        return fb;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public override object Clone()
    {
      // The clone is built through the type constructor, so its header, footer and tags are fresh
      // objects owned by the clone; contents are then copied in. It keeps this layer's Id, and it
      // has no parent and no event subscribers.
      using (new ReaderLock(SyncRoot))
      {
        ProtocolPacket clone = new ProtocolPacket(Type);
        clone.m_id = Id;
        clone.m_canBeDeleted = m_canBeDeleted;
        clone.m_translatorTags.Clear();
        clone.m_instanceLookups.Clear();

        foreach (TranslatorTag tag in m_translatorTags)
        {
          TranslatorTag t = new TranslatorTag(tag.Type, clone, null);
          t.Copy(tag);
          clone.m_translatorTags.Add(t);
        }

        foreach (InstanceLookup lookup in m_instanceLookups)
        {
          InstanceLookup l = new InstanceLookup(lookup.Type, clone, null);
          l.Copy(lookup);
          clone.m_instanceLookups.Add(l);
        }

        clone.m_header =
          (FieldStruct)FieldBase.Create(m_header.Type, clone, null);
        clone.m_header.Copy(m_header);

        if (m_footer != null)
        {
          clone.m_footer = FieldBase.Create(m_footer.Type, clone, null);
          clone.m_footer.Copy(m_footer);
        }

        // The payload chain is cloned recursively and re-parented, replacing the empty
        // PayloadPacket that Init created.
        if (m_payload != null)
        {
          clone.m_payload = m_payload.Clone() as Packet;
          clone.m_payload.m_parent = clone;
        }

        // The RxId and traffic-group sequences are assigned directly, unlike the flow descriptor,
        // provider info and trackers, which are cloned.
        clone.m_rxidValue = m_rxidValue;
        clone.m_tgValue = m_tgValue;

        if (m_flowDescriptor != null)
          clone.m_flowDescriptor = (DynamicFieldFlowDescriptor)m_flowDescriptor.Clone();
        if (m_dynamicFieldsProviderInfo != null)
          clone.m_dynamicFieldsProviderInfo = (DynamicFieldsProviderInfo)m_dynamicFieldsProviderInfo.Clone();
        if (m_dynamicFieldTrackers != null)
          clone.m_dynamicFieldTrackers = MiscUtil.CloneDictionary<string, DynamicFieldTracker>(m_dynamicFieldTrackers);

        // Going through the property, rather than the field, also marks the clone's length and
        // offsets as invalid.
        clone.FrameType = FrameType;

        return clone;
      }
    }

    /// <summary>
    /// Collects the fields whose value sequence has more than one entry; Mesh works only on these
    /// fields.
    /// </summary>
    class MVCalculator
    {
      internal List<Field> Fields = new List<Field>();
      internal MVCalculator(ProtocolPacket protocol)
      {
        protocol.ForeachFieldBase(_FieldFinder);
      }

      private bool _FieldFinder(FieldBase i_obj)
      {
        Field f = i_obj as Field;
        if (f != null)
        {
          if (f.Value.GetCount() > 1)
            Fields.Add(f);
        }
        return true;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    public ulong Mesh()
    {
      // Resets the cached count, validity flags and index before changing the sequences, then
      // returns the packet count produced by meshing.
      using (new WriterLock(SyncRoot))
      {
        m_lengthValid = false;
        m_offsetValid = false;
        m_packetCount = 0;
        m_packetValid = false;
        m_packetIndex = 0;

        MVCalculator calc = new MVCalculator(this);

        List<Field> applyedFields = new List<Field>();
        List<Field> speciallyMeshed = new List<Field>();
        ulong curLen = 1;

        // Chained fields are paired with their source first. With a source of 2 values and a
        // chained field of 3, factor is 6. The source is rebuilt as MVMeshedSequence(source, 1, 6)
        // and the chained field as MVMeshedSequence(field, 2, 6), and both are normalized. A field
        // already marked Meshed is skipped.
        foreach (Field t in calc.Fields)
        {
          if (t.ChainFromField != null)
          {
            Field orig = t.ChainFromField;
            if (orig != null && !t.Meshed)
            {
              ulong count = orig.Value.GetCount();
              ulong factor = count * t.Value.GetCount();
              orig.Value =
                new MVMeshedSequence(orig.Value, 1, factor).NormalizeSequence();
              t.Value =
                new MVMeshedSequence(t.Value, count, factor).NormalizeSequence();
            }
          }
        }

        // Full-mesh fields not yet meshed are set aside. All other multi-value fields are applied
        // directly, and curLen becomes the largest count among them, starting from 1.
        foreach (Field t in calc.Fields)
        {
          if (t.FullMesh && !t.Meshed)
            speciallyMeshed.Add(t);
          else
          {
            applyedFields.Add(t);
            curLen = Math.Max(curLen, t.Value.GetCount());
          }
        }

        // With two or more applied fields, the shorter ones are stretched to curLen: counts 2 and
        // 5 wrap the 2-value field as MVMeshedSequence(v, 1, 5).
        if (applyedFields.Count > 1)
        {
          foreach (Field t in applyedFields)
            if (t.Value.GetCount() < curLen)
              t.Value = new MVMeshedSequence(t.Value, 1, curLen);
        }
        // Each full-mesh field multiplies on top of the applied set. With the applied fields at 5
        // and a full-mesh field of 3, length is 15: every applied field is wrapped with (3, 15)
        // and the full-mesh field with (1, 15). The field is then marked Meshed and added to the
        // applied list, so the next full-mesh field starts from the new count. With nothing
        // applied, the field is added unchanged.
        foreach (Field t in speciallyMeshed)
        {
          if (applyedFields.Count > 0)
          {
            ulong count = t.Value.GetCount();
            ulong length = applyedFields[0].Value.GetCount() * count;
            if (count > 1)
            {
              foreach (Field f in applyedFields)
              {
                f.Value = new MVMeshedSequence(f.Value, count, length);
                curLen = Math.Max(curLen, f.Value.GetCount());
              }
            }
            if (length > 1)
            {
              t.Value = new MVMeshedSequence(t.Value, 1, length);
            }
            curLen = Math.Max(curLen, t.Value.GetCount());
            t.Meshed = true;
          }
          applyedFields.Add(t);
        }

        // Sequences with MultiValueSet are optimized afterwards, except those that contain a
        // snippet value somewhere.
        foreach (Field t in calc.Fields)
        {
          if (t.MultiValueSet && 
            !ContainsMVType(MVValueType.kTypeSnippet, t.Value))
            t.Value = MVSequenceOptimizer.Optimize(t.Value, false);
        }

        // curLen is at least 1 even when no field is multi-valued.
        return curLen;
      }
    }

    /// <summary>
    /// From this layer downward, every protocol becomes deletable and every Field's ReadOnly flag
    /// is cleared.
    /// </summary>
    public void ClearReadOnly()
    {
      using (new WriterLock(SyncRoot))
      {
        ProtocolPacket[] protocols = GetProtocols();
        foreach (ProtocolPacket p in protocols)
          p.m_canBeDeleted = true;
        ForeachFieldBase(ReadOnlyCleaner);
      }
    }

    public void ClearReadOnlyAndTracking()
    {
      using (new WriterLock(SyncRoot))
      {
        ProtocolPacket[] protocols = GetProtocols();
        foreach (ProtocolPacket p in protocols)
          p.m_canBeDeleted = true;

        ForeachFieldBase(TrackingAndReadOnlyCleaner);
      }
    }

    /// <summary>
    /// Applies only to this layer and the protocols nested under it; outer layers are unchanged.
    /// </summary>
    public void SetCanBeDeleted(bool can)
    {
      using (new WriterLock(SyncRoot))
      {
        ProtocolPacket[] protocols = GetProtocols();
        foreach (ProtocolPacket p in protocols)
          p.m_canBeDeleted = can;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="i_obj"></param>
    /// <returns></returns>
    private bool ReadOnlyCleaner(FieldBase i_obj)
    {
      Field f = i_obj as Field;
      if (f != null)
        f.ReadOnly = false;
      return true;
    }

    private bool TrackingAndReadOnlyCleaner(FieldBase i_obj)
    {
      Field f = i_obj as Field;
      if (f != null)
      {
        f.ReadOnly = false;
        f.TrackingEnabled = false;
      }
      return true;
    }

    /// <summary>
    /// 
    /// </summary>
    public void ClearLengthValid()
    {
      // Clears only this instance's flag, while Length checks the root's flag.
      using (new WriterLock(SyncRoot))
        m_lengthValid = false;
    }

    /// <summary>
    /// 
    /// </summary>
    internal bool LengthValid 
    {
      get
      {
        using (new ReaderLock(SyncRoot))
          return m_lengthValid;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    internal bool OffsetValid
    {
      get
      {
        using (new ReaderLock(SyncRoot))
          return m_offsetValid;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="filler"></param>
    internal override void Fill(BinaryFiller filler)
    {
      using (new ReaderLock(SyncRoot))
      {
        // When a field value marks this protocol as removed, its header and footer bits are left
        // out, but the payload is still written.
        bool removed = ProtocolRemovedFromPacket;
        if (m_header != null && !removed)
          m_header.ForeachFieldBase(filler.Fill);

        // Filling stops as soon as the filler reports Finished, so later layers and the footer are
        // skipped.
        if (filler.Finished)
          return;

        if (m_payload != null)
          m_payload.Fill(filler);

        if (filler.Finished)
          return;

        if (m_footer != null && !removed)
        {
          if (m_footer is Field)
            filler.Fill(m_footer);
          else
            m_footer.ForeachFieldBase(filler.Fill);
        }
      }
    }

    /// <summary>
    /// Stamps each Field with the running offset and advances the offset by the field's length;
    /// containers do not move the offset.
    /// </summary>
    class OffsetCalculator
    {
      internal int m_currentOffset;
      internal bool Calculate(FieldBase i_obj)
      {
        Field f = i_obj as Field;
        if (f != null)
        {
          f.m_offsetFromRoot = m_currentOffset;
          m_currentOffset += f.CalculateLength();
        }
        return true;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="startOffset"></param>
    /// <returns></returns>
    internal override int CalculateOffsets(int startOffset)
    {
      using (new WriterLock(SyncRoot))
      {
        // Offsets are given in header, payload and footer order. For example, start 0, header 112
        // bits and payload 160 bits put the footer at 272. Unlike Fill, this does not skip removed
        // protocols.
        m_offset = startOffset;

        OffsetCalculator cv = new OffsetCalculator();
        cv.m_currentOffset = startOffset;

        if (m_header != null)
          m_header.ForeachFieldBase(cv.Calculate);

        // The payload returns the offset where it ends, and the footer continues from there.
        if (m_payload != null)
          cv.m_currentOffset = m_payload.CalculateOffsets(cv.m_currentOffset);

        if (m_footer != null)
        {
          if (m_footer is Field)
            cv.Calculate(m_footer);
          else if (m_footer != null)
            m_footer.ForeachFieldBase(cv.Calculate);
        }

        m_offsetValid = true;

        return cv.m_currentOffset;
      }
    }

    public int CalculateLengthNoPayload()
    {
      using (new WriterLock(SyncRoot))
      {
        // Adds up the header and footer of this layer and of every nested protocol, leaving out
        // the final payload. Neither m_length nor the validity flags are touched.
        int length = 0;

        if (m_header != null)
          length += m_header.CalculateLength();

        ProtocolPacket packet = m_payload as ProtocolPacket;
        if (packet != null)
          length += packet.CalculateLengthNoPayload();

        if (m_footer != null)
          length += m_footer.CalculateLength();

        return length;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <returns></returns>
    internal override int CalculateLength()
    {
      using (new WriterLock(SyncRoot))
      {
        // Recomputes this layer's length as header plus payload plus footer. The payload call
        // recurses, so every inner layer's m_length is refreshed as well, and the result is then
        // marked valid.
        m_length = 0;
        bool removed = ProtocolRemovedFromPacket;

        if (m_header != null)
          m_length += m_header.CalculateLength();
        
        if (m_payload != null)
          m_length += m_payload.CalculateLength();

        if (m_footer != null)
          m_length += m_footer.CalculateLength();

        m_lengthValid = true;

        return m_length;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="mvValueType"></param>
    /// <param name="thisMV"></param>
    /// <returns></returns>
    static bool ContainsMVType(MVValueType mvValueType, 
      MVValueSequence thisMV)
    {
      if (thisMV == null)
        return false;

      // The sequence is walked in runs: GetCountBeforeNextMVType gives the size of the run
      // starting at index, and only the first value of each run is checked. A 10-value sequence
      // made of runs of 4 and 6 checks indices 0 and 4. A null sequence gives false.
      ulong index = 0;
      ulong count = thisMV.GetCount();
      while (index < count)
      {
        ulong cnt = thisMV.GetCountBeforeNextMVType(index);
        MVValueType type = thisMV.GetValue(index).GetValueType();
        if (type == mvValueType)
          return true;

        index += cnt;
      }
      return false;
    }

    class FieldFinderByOffset
    {
      private int m_start;
      private int m_end;

      internal List<Field> Fields = new List<Field>();

      internal FieldFinderByOffset(ProtocolPacket protocol, int offset,
        int length)
      {
        // The search range is the half-open interval [offset, offset + length) in bits from the
        // root, and it uses the OffsetFromRoot values set by CalculateOffsets.
        m_start = offset;
        m_end = offset + length;
        protocol.ForeachFieldBase(_FieldFinder);
      }

      private bool _FieldFinder(FieldBase i_obj)
      {
        Field f = i_obj as Field;
        if (f != null)
        {
          // A field is kept when it overlaps the range. For the range [16, 24), a field at 8 with
          // length 16 ends at 24 and counts, while a field at 24 does not.
          if (f.OffsetFromRoot + f.Length > m_start &&
              f.OffsetFromRoot < m_end)
            Fields.Add(f);
          // The walk stops at the first field that starts at or beyond the end of the range, which
          // works because ForeachFieldBase visits fields in wire order.
          if (f.OffsetFromRoot >= m_end)
            return false;
        }
        return true;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="offset"></param>
    /// <returns></returns>
    public Field FindField(int offset)
    {
      // Returns the field covering the single bit at offset, or null when no field does.
      FieldFinderByOffset f = new FieldFinderByOffset(this, offset, 1);
      if (f.Fields.Count > 0)
        return f.Fields[0];

      return null;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="offset"></param>
    /// <param name="length"></param>
    /// <returns></returns>
    public IList<Field> FindFields(int offset, int length)
    {
      FieldFinderByOffset f = new FieldFinderByOffset(this, offset, length);
      return f.Fields.AsReadOnly();
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="offset"></param>
    /// <param name="length"></param>
    /// <param name="val"></param>
    /// <param name="setTracking"></param>
    /// <returns></returns>
    public bool SetCustomOverride(int offset, int length, 
      MVValueSequence val, bool setTracking)
    {
      // Only a root protocol is accepted, because field offsets are measured from the root.
      if (Parent != null)
        throw new Exception("SetCustomOverride - root protocol expected.");

      IList<Field> fields = FindFields(offset, length);
      if (fields.Count == 0)
        return false;
      // offset2 is the first field's start relative to the override. It is negative when that
      // field begins before the range: offset 20 with the first field at 16 gives -4. It then
      // advances by each field's length, so each field gets its own relative position.
      int offset2 = fields[0].OffsetFromRoot - offset;
      foreach (Field f in fields)
      {
        // Tracking is enabled even when val is null, in which case no value is translated.
        if (setTracking)
          f.TrackingEnabled = true;
        
        if (val != null)
        {
          f.TranslateValue(val, offset2, length);
          offset2 += f.Length;
        }
      }
      return true;
    }

    public bool ConflictsWithUdfOverride(int offset, int length, out List<string> confictFields)
    {
      bool result = false;
      confictFields = new List<string>();
      // Root only. The result lists the display names of overlapping fields whose value fails
      // IsValueAndIdConst, and it is true when any such field exists.
      if (Parent != null)
        throw new Exception("SetCustomUdfOverride - root protocol expected.");

      IList<Field> fields = FindFields(offset, length);
      if(fields.Count == 0)
      {
        return result;
      }
      	  
      foreach(Field f  in fields)
      {
		if(!f.Value.IsValueAndIdConst())
                {
			result = true;
			confictFields.Add(f.Type.DisplayName);
		}

      }
      return result;
    }
    /// <summary>
    /// 
    /// </summary>
    /// <param name="offset"></param>
    /// <param name="length"></param>
    /// <param name="val"></param>
    /// <param name="maxcnt"></param>
    /// <returns></returns>
    public bool SetCustomUdfOverride(int offset, int length, 
      MVValueSequence val, int maxcnt)
    {
      // Root only, like SetCustomOverride.
      if (Parent != null)
        throw new Exception("SetCustomUdfOverride - root protocol expected.");

      IList<Field> fields = FindFields(offset, length);
      if (fields.Count == 0)
        return false;

      foreach (Field f in fields)
      {
        if (val != null)
        {
                    // Every overlapping field receives the same absolute offset, length and
                    // maxcnt, unlike SetCustomOverride, which passes a relative offset for each
                    // field.
                    f.TranslateUdfValue(val, offset, length, maxcnt); 
        }
      }
      return true;
    }

    private ProtocolPacket ValidatePacketStatus()
    {
      ProtocolPacket protocol = GetRootProtocol();
      // Recomputed only when the root's flag is false. The removed flags are reset on the root and
      // on every layer, then rebuilt in a single walk over all fields.
      if (!protocol.m_packetValid)
      {
        using (new WriterLock(SyncRoot))
        {
          ProtocolPacket[] protocols = protocol.GetProtocols();
          protocol.m_packetRemoved = false;
          foreach (ProtocolPacket p in protocols)
            p.m_packetProtocolRemoved = false;
        
          protocol.ForeachFieldBase(CalcPacketStatus);
          protocol.m_packetValid = true;
        }
      }
      
      return protocol;
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="i_obj"></param>
    /// <returns></returns>
    private bool CalcPacketStatus(FieldBase i_obj)
    {
      Field f = i_obj as Field;
      if (f != null)
      {
        // A protocol-removal value is checked first. A field that also carries the packet-removal
        // value then marks only its own protocol, not the root.
        if (f.IsRemoveProtocolValue)
          f.Protocol.m_packetProtocolRemoved = true;
        else if (f.IsRemovePacketValue)
          f.Protocol.GetRootProtocol().m_packetRemoved = true;
      }
      return true;
    }


    /// <summary>
    /// Init from template ProtocolType
    /// </summary>
    /// <param name="type"></param>
    private void Init(ProtocolType type)
    {
      // A null type throws.
      if (type == null)
        throw new ArgumentNullException("ProtocolType cannot be null");

      // Re-initializing with the same type does nothing, so existing field values survive. A
      // different type rebuilds the tags, header, footer and payload, and any previous payload
      // chain is discarded.
      if (m_type != type)
      {
        m_translatorTags.Clear();
        m_instanceLookups.Clear();

        // Create translator tags (optional tags)
        foreach (TranslatorTagInfo info in type.TranslatorTags)
          m_translatorTags.Add(new TranslatorTag(info, this, null));

        m_type = type;

        // Create header and footer (non-end protocols)
        m_header = FieldBase.Create(Type.Header, this, null) as FieldStruct;
        // Every freshly initialized protocol ends in an empty PayloadPacket, which is why Save and
        // Fill can expect a payload.
        m_payload = new PayloadPacket();
        
        m_payload.m_parent = this;

        if (Type.Footer != null)
          m_footer = FieldBase.Create(Type.Footer, this, null);

        // An event is raised only when this protocol is already linked under a parent;
        // constructors have none, so they raise nothing.
        if (Parent != null)
        {
          EncapsulationChangedArg arg = new EncapsulationChangedArg(Parent,
            eEncapsulationChangeType.kChangeValue, "Payload", this, this);
          GetRootProtocol().OnEncapsulationChanged(Parent, arg);
        }
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="root"></param>
    /// <param name="options"></param>
    private void LoadPayload(IxXmlNode root, eSerializationOptions options)
    {
      // Only the first <protocol> or <finalPayload> child is used; later siblings and other node
      // names are ignored.
      foreach (IxXmlNode payload in root.ChildrenSafe)
      {
        if (payload.NodeName == "protocol")
        {
          // An existing protocol payload is reloaded in place. Otherwise a new one is attached
          // through the Payload setter before loading, so metadata loaded inside it can reach this
          // stack's root.
          ProtocolPacket next = Payload as ProtocolPacket;
          if (next == null)
            Payload = next = new ProtocolPacket();
          next._Load(payload, options);
          break;
        }
        if (payload.NodeName == "finalPayload")
        {
          // An existing final payload is reloaded; any other payload, including a nested protocol
          // chain, is replaced by a new PayloadPacket.
          PayloadPacket pp = Payload as PayloadPacket;
          if (pp != null)
          {
            pp._Load(payload, options);
            break;
          }
          else
          {
            Payload = new PayloadPacket();
            Payload._Load(payload, options);
            break;
          }
        }
      }
    }

    /// <summary>
    /// 
    /// </summary>
    /// <param name="newValue"></param>
    private void SetPayload(Packet newValue)
    {
      // Used inside locks by the public mutators, and raises no event itself; callers report the
      // change afterwards.
      Packet oldPayload = m_payload;
      m_payload = newValue;
      // The old payload's link is cleared only if it still points at this layer, so a payload
      // already adopted elsewhere keeps its new parent.
      if (oldPayload != null && oldPayload.m_parent == this)
        oldPayload.m_parent = null;
      if (m_payload != null)
        m_payload.m_parent = this;
    }
    
    /// <summary>
    /// Field String -> Field
    /// dictionary accumulating missing mapping in 
    /// every call of FindField("..id..")
    /// </summary>
    private Dictionary<Guid, FieldBase> m_fieldsMap;

    /// <summary>
    /// 
    /// </summary>
    class PacketCounter
    {
      /// <summary>
      /// Starts at 0 and keeps the largest value count of any field, so a stack with no fields
      /// counts 0.
      /// </summary>
      public ulong Count;
      public PacketCounter(ProtocolPacket protocol)
      {
        protocol.ForeachFieldBase(_Counter);
      }

      private bool _Counter(FieldBase i_obj)
      {
        Field f = i_obj as Field;
        if (f != null)
        {
          MVValueSequence v = f.Value;
          ulong c = v.GetCount();
          if (c > Count)
            Count = c;
        }
        return true;
      }
    }

    class FieldsGetter
    {
      /// <summary>
      /// Fills Result from within the constructor's walk, so the list is complete as soon as the
      /// object exists.
      /// </summary>
      public readonly List<Field> Result = new List<Field>();
      public FieldsGetter(ProtocolPacket protocol)
      {
        protocol.ForeachFieldBase(FieldsFinder);
      }
      private bool FieldsFinder(FieldBase i_obj)
      {
        Field f = i_obj as Field;
        if (f != null)
          Result.Add(f);
        return true;
      }
    }

    /// <summary>
    /// Same walk as FieldsGetter, keeping only fields with tracking enabled.
    /// </summary>
    class TrackedFieldsGetter
    {
      public readonly List<Field> Result = new List<Field>();
      public TrackedFieldsGetter(ProtocolPacket protocol)
      {
        protocol.ForeachFieldBase(FieldsFinder);
      }
      private bool FieldsFinder(FieldBase i_obj)
      {
        Field f = i_obj as Field;
        if (f != null && f.TrackingEnabled)
          Result.Add(f);
        return true;
      }
    }

    /// <summary>
    /// Appends the id of every visited FieldBase, containers included, into the caller's list.
    /// </summary>
    class IdsGetter
    {
      private List<Guid> m_ids;
      public IdsGetter(ProtocolPacket protocol, List<Guid> ids)
      {
        m_ids = ids;
        protocol.ForeachFieldBase(FieldsFinder);
      }
      private bool FieldsFinder(FieldBase i_obj)
      {
        m_ids.Add(i_obj.Id);
        return true;
      }
    }

    /// <summary>
    /// Each visited object is recorded in the owning protocol's m_fieldsMap as the walk goes. A
    /// search that stops at a match leaves the map partial, which is why FindField walks again on a
    /// miss.
    /// </summary>
    class FieldFinder
    {
      private Guid m_id;
      private ProtocolPacket m_protocol;
      internal FieldBase FoundField;
      public FieldFinder(ProtocolPacket protocol, Guid id)
      {
        m_protocol = protocol;
        m_id = id;
        protocol.ForeachFieldBase(_FieldFinder);
      }

      private bool _FieldFinder(FieldBase i_obj)
      {
        // The indexer assignment overwrites any entry with the same id instead of throwing, as
        // Dictionary.Add would.
        m_protocol.m_fieldsMap[i_obj.Id] = i_obj;
        if (i_obj.Id == m_id)
        {
          FoundField = i_obj;
          return false;
        }
        return true;
      }
    }

    /// <summary>
    /// Matches either the full type Id or the short type Name, depending on fullId; the first match
    /// wins.
    /// </summary>
    class FieldFinderByName
    {
      private string m_name;
      private bool m_fullId;
      public FieldBase FoundField;
      public ProtocolPacket m_protocol;

      public FieldFinderByName(ProtocolPacket protocol,
        string name, bool fullId)
      {
        m_name = name;
        m_protocol = protocol;
        m_fullId = fullId;
        protocol.ForeachFieldBase(_FieldFinder);
      }

      private bool _FieldFinder(FieldBase i_obj)
      {
        // Fields owned by other protocols are skipped but the walk goes on, because the traversal
        // also passes through deeper layers.
        if (i_obj.Protocol != m_protocol)
          return true;

        if (
            (m_fullId && i_obj.Type.Id == m_name) ||
          (!m_fullId && i_obj.Type.Name == m_name))
        {
          FoundField = i_obj;
          return false;
        }
        return true;
      }
    }
    /// <summary>
    /// Like FieldFinderByName, but a field matches when its type Id ends with the given text.
    /// </summary>
    class FieldFinderByIdEndsWidth
    {
      private string m_name;
      public FieldBase FoundField;
      public ProtocolPacket m_protocol;

      public FieldFinderByIdEndsWidth(ProtocolPacket protocol,
        string nameToMatch)
      {
        m_name = nameToMatch;
        m_protocol = protocol;
        protocol.ForeachFieldBase(_FieldFinder);
      }

      private bool _FieldFinder(FieldBase i_obj)
      {
        if (i_obj.Protocol != m_protocol)
          return true;

        if (i_obj.Type.Id.EndsWith(m_name))
        {
          FoundField = i_obj;
          return false;
        }
        return true;
      }
    }

    /// <summary>
    /// Stops at the first Field whose ContainerRef equals the requested one.
    /// </summary>
    class ContainerRefFinder
    {
      private string m_containerRef;
      public Field FoundField;

      public ContainerRefFinder(ProtocolPacket protocol,
        string containerRef)
      {
        m_containerRef = containerRef;
        // An empty reference skips the walk entirely, leaving FoundField null.
        if (m_containerRef != string.Empty)
          protocol.ForeachFieldBase(_FieldFinder);
      }

      private bool _FieldFinder(FieldBase i_obj)
      {
        Field f = i_obj as Field;
        if (f != null && f.ContainerRef == m_containerRef)
        {
          FoundField = f;
          return false;
        }
        return true;
      }
    }

    /// <summary>
    /// Same shape as ContainerRefFinder, matching on DynamicFieldId, and an empty id also skips the
    /// walk.
    /// </summary>
    class DynamicFieldFinder
    {
      private string m_dynFieldId;
      public Field FoundField;

      public DynamicFieldFinder(ProtocolPacket protocol,
        string dynFieldId)
      {
        m_dynFieldId = dynFieldId;
        if (m_dynFieldId != string.Empty)
          protocol.ForeachFieldBase(_FieldFinder);
      }

      bool _FieldFinder(FieldBase i_obj)
      {
        Field f = i_obj as Field;
        if (f != null && f.DynamicFieldId == m_dynFieldId)
        {
          FoundField = f;
          return false;
        }
        return true;
      }
    }

    /// <summary>
    /// 
    /// </summary>
    class SetExtendedKeyFinder
    {
      /// <summary>
      /// Gathers, in visit order, the names or display names of the field types flagged
      /// ExtendedEncapsKey, for GetExtendedKey to bracket.
      /// </summary>
      internal List<string> Result = new List<string>();

      private bool m_useDisplayname;
      internal SetExtendedKeyFinder(ProtocolPacket protocol,
        bool useDisplayname)
      {
        m_useDisplayname = useDisplayname;
        protocol.ForeachFieldBase(_FieldFinder);
      }

      private bool _FieldFinder(FieldBase i_obj)
      {
        FieldBaseInfo info = i_obj.Type;

        if (info != null && info.ExtendedEncapsKey)
        {
          if (m_useDisplayname)
            Result.Add(info.DisplayName);
          else
            Result.Add(info.Name);
        }


        return true;
      }
    }
  }
}
