/*
 * Collects the fixed strings used to read and write the protocol XML: element tags, attribute
 * names, attribute values, message texts for template errors and the names of dynamic-field
 * functions. Each is a const string, so its text is compiled into every place that uses it. Two
 * constants may share the same text when they play different roles. The static constructor passes
 * seventeen of the value strings to IxXmlNode.Intern.
 */
using System;
using TmpGUILib;
using System.Xml;

namespace DortaVo.Traffic.Middleware.Protocols
{
    /// <summary>
    /// Holds only constants and a static constructor, so it is never instantiated and keeps no
    /// state of its own.
    /// </summary>
    public static class XmlConstants
    {
        // Tags
        public const String TagRxId = "__rxid";
        public const String TagTrafficGroup = "__tg";
        public const String TagFlowDescriptor = "__fd";
        public const String TagProtocol = "protocol";
        public const String TagFieldHolder = "fieldHolder";
        public const String TagField = "field";
        public const String TagEnum = "enum";
        public const String TagValue = "value";
        public const String TagLegalValues = "legalValues";
        public const String TagPayload = "payload";
        public const String TagFinalPayload = "finalPayload";
        public const String TagMultiValue = "multiValue";
        public const String TagFunction = "function";
        public const String TagRandom = "random";
        public const String TagProtocolItems = "protocolItems";
        public const String TagLayer = "layer";
        public const String TagProtocolItem = "protocolItem";
        public const String TagMVPlaceHolder = "multiValuePlaceHolder";
        /// <summary>
        /// The text here is EncapsulationContainerRef, not the MV abbreviation in the constant's
        /// name; eSerializationOptions.kIncludeEncapsulationContainerRefs uses the same wording.
        /// </summary>
        public const String TagMVContainerRef = "EncapsulationContainerRef";
        /// <summary>
        /// TranslatorTag reports this as its XmlTagName and writes it as the element name when
        /// saving to XML.
        /// </summary>
        public const String TagTranslatorTag = "translatorTag";
        public const String TagOverride = "override";
        public const String TagLookup = "lookup";
        public const String TagLookupName = "lookupName";
        /// <summary>
        /// From here to TagEtherealID the tag names start with a capital letter, unlike most of the
        /// tags above.
        /// </summary>
        public const String TagValidEncapsupations = "ValidEncapsupations";
        public const String TagAncestorTemplateId = "AncestorTemplateId";
        public const String TagSuccessorTemplateId = "SuccessorTemplateId";
        public const String TagIxViewMappings = "IxViewMappings";
        public const String TagAllTemplates = "AllTemplates";
        public const String TagAllEtherealID = "AllEtherealID";
        public const String TagTemplateName = "TemplateName";
        public const String TagEtherealID = "EtherealID";
        public const String TagArgument = "argument";
        /// <summary>
        /// AtmL2HeaderInfo does not compare its element against this; it takes the element's own
        /// name, whatever that is.
        /// </summary>
        public const String TagAtmL2Header = "AtmL2Header";
        /// <summary>
        /// VpiVciInfo.Parse compares the element name with the literal vpi, which has the same text
        /// as TagVpi; any other tag, including TagVci, leaves IsVpi false.
        /// </summary>
        public const String TagVpi = "vpi";
        public const String TagVci = "vci";
        public const String TagMetaData = "metaData";
        public const String TagControls = "controls";
        public const String TagDisplayInCurrentValue = "displayInCurrentValue";
        
        // Attributes
        public const String AttrEdit = "edit";
        public const String AttrName = "name";
        public const String AttrDisplayName = "displayName";
        public const String AttrTCLName = "tclName";
        public const String AttrTagName = "tagName";
        public const String AttrStandard = "standard";
        public const String AttrFormat = "format";
        public const String AttrLength = "length";
        public const String AttrDefaultValue = "defaultValue";
        /// <summary>
        /// This is pad_length with an underscore, while AttrPadLength further down is padLength;
        /// the two are different attribute names.
        /// </summary>
        public const String AttrPad_Length = "pad_length";
        public const String AttrOptionalFlag = "optionalFlag";
        public const String AttrOptionalDefault = "optionalDefault";
        /// <summary>
        /// The constant's name and its text differ: the XML attribute is encapsulationIdentifier.
        /// </summary>
        public const String AttrExtendedKeyFlag = "encapsulationIdentifier";
        public const String AttrValue = "value";
        public const String AttrReadonly = "readonly";
        /// <summary>
        /// AttrVal is val, a separate attribute from AttrValue's value.
        /// </summary>
        public const String AttrVal = "val";
        public const String AttrStart = "start";
        public const String AttrEnd = "end";
        public const String AttrDescription = "description";
        public const String AttrLegal = "legal";
        public const String AttrSubfields = "subfields";
        public const String AttrDefaultSelect = "defaultSelect";
        public const String AttrGriddable = "griddable";
        public const String AttrQOS = "qos";
        public const String AttrShowInPktEditor = "showInPktEditor";
        public const String AttrOnlySingleValueAllowed = "onlySingleValueAllowed";
        public const String AttrTemplateId = "sourceTemplateId";
        /// <summary>
        /// TranslatorTag.Save writes the tag's Id under this name through XmlConvert, so the number
        /// is in invariant XML form.
        /// </summary>
        public const String AttrNodeId = "nodeId";
        public const String AttrCopyFormId = "copyFormId";
        public const String AttrLinkFromId = "linkFromId";
        public const String AttrConfigurable = "configurable";
        public const String AttrTrackable = "trackable";
        public const String AttrTracked = "tracked";
        public const String AttrRateVariable = "rateVariable";
        public const String AttrRateVaried = "rateVaried";
        public const String AttrId = "id";
        public const String AttrDelete = "delete";
        public const String AttrRefId = "refId";
        public const String AttrUdf = "udf";
        /// <summary>
        /// These are two casings of the same word. As exact strings, endpoint and endPoint are
        /// different attribute names, kept as separate constants.
        /// </summary>
        public const String AttrEndpoint = "endpoint";
        public const String AttrEndpointLegacyForm = "endPoint";
        public const String AttrFullyMeshed = "fullyMeshed";
        public const String AttrMeshed = "meshed";
        public const String AttrRecurse = "recurse";
        public const String AttrCustomString = "customString";
        public const String AttrRequiredLength = "requiredLength";
        public const String AttrRepeat = "repeat";
        public const String AttrPayloadType = "payloadType";
        public const String AttrTCLAlias = "TCLAlias";
        public const String AttrLinkType = "linkType";
        public const String AttrLinkId = "linkId";
        /// <summary>
        /// Read by TranslatorTagInfo.Parse into TrafficParse; AttrDisplay below is read there too
        /// and compared against ValInvisible.
        /// </summary>
        public const String AttrTrafficParse = "trafficParse";
        public const String AttrDisplay = "display";
        public const String PrefUserInput = "prefUserInput";
        public const String AttrAlgorithm = "algorithm";
        public const String AttrStartOffset = "startOffset";
        public const String AttrEndOffset = "endOffset";
        public const String AttrDataLength = "dataLength";
        public const String AttrVariableLen = "variableLen";
        public const String AttrVariableLenAdjust = "variableLenAdjust";
        public const String AttrWordSize = "wordSize";
        public const String AttrOptimalFrameSize = "optimalFrameSize";
        public const String AttrRandomMask = "randomMask";
        public const String AttrSearchTagName = "searchTagName";
        public const String AttrLookupName = "lookupName";
        public const String AttrInstrumentOffset = "instrumentOffset";
        public const String AttrPadLength = "padLength";
        public const String AttrAddOffset = "addOffset";
        public const String AttrModifier = "modifier";
        public const String AttrIgnoreLength = "ignoreLength";

        // Values
        public const String ValTrue = "true";
        public const String ValFalse = "false";
        public const String ValSelect = "select";
        public const String ValSequence = "sequence";
        public const String ValSource = "source";
        public const String ValDestination = "destination";
        public const String ValSecondary = "secondary";
        public const String ValPrimary = "primary";
        /// <summary>
        /// A display attribute equal to this hides a translator tag; any other text, or none at
        /// all, keeps it shown.
        /// </summary>
        public const String ValInvisible = "invisible";
        public const String ValCrc16 = "crc-16";
        public const String ValCrc32 = "crc-32";
        public const String ValIp = "ip";
        public const String ValUdp = "udp";
        public const String ValProtocolBegin = "protocolBegin";
        public const String ValProtocolEnd = "protocolEnd";
        public const String ValPayloadBegin = "payloadBegin";
        public const String ValPayloadEnd = "payloadEnd";
        public const String ValDynamicFieldTracker = "dynamicFieldTracker";
        public const String ValFlowDescriptor = "flowDescriptor";
        public const String ValDynamicFieldsProviderInfo = "dynamicFieldsProviderInfo";

        // New attributes
        public const String AttrDynamicFieldId = "dynamicFieldId";
        public const String AttrType = "type";
        public const String AttrProviderId = "providerId";
        public const String AttrKillBitId = "killBitId";

        // Xml error messages
        public const String ErrMustBeFieldHolder = "Node must be \"fieldHolder\"";
        public const String ErrMustStartWithProtocol = "Template must start with <protocol> node";
        public const String ErrMustHaveName = "Protocol \"name\" attribute is required";
        public const String ErrMustHaveDispName = "Protocol \"displayName\" attribute is required";
        public const String ErrMustHaveTCLName = "Protocol \"tclNname\" attribute is required";
        public const String ErrFieldMustHaveName = "Field \"name\" attribute is required";
        public const String ErrFieldMustHaveDispName = "Field \"displayName\" attribute is required";
        public const String ErrFieldMustHaveTCLName = "Field \"tclName\" attribute is required";
        public const String ErrFieldHaveNoLenght = "Field length is 0";
        public const String ErrNotProtocol = "Xml node must be <protocol>";
        public const String ErrNotFieldHolder = "Xml node must be <fieldHolder>";
        public const String ErrNotField = "Xml node must be <field>";
        public const String ErrNotSourceTemplate = "Source template is not defined";

        // Dynamic fields functions
        public const String FuncPad = "pad";
        public const String FuncChecksum = "checksum";
        public const String FuncLookup = "lookup";
        public const String FuncWordCount = "wordCount";
        public const String FuncItemCount = "itemCount";

        /// <summary>
        /// Runs each value from ValTrue to ValPayloadEnd through IxXmlNode.Intern and discards what
        /// it returns, so the calls matter only for whatever Intern keeps; tag and attribute names
        /// are not passed.
        /// </summary>
        static XmlConstants()
        {
            TmpGUILib.IxXmlNode.Intern(ValTrue);
            TmpGUILib.IxXmlNode.Intern(ValFalse);
            TmpGUILib.IxXmlNode.Intern(ValSelect);
            TmpGUILib.IxXmlNode.Intern(ValSequence);
            TmpGUILib.IxXmlNode.Intern(ValSource);
            TmpGUILib.IxXmlNode.Intern(ValDestination);
            TmpGUILib.IxXmlNode.Intern(ValSecondary);
            TmpGUILib.IxXmlNode.Intern(ValPrimary);
            TmpGUILib.IxXmlNode.Intern(ValInvisible);
            TmpGUILib.IxXmlNode.Intern(ValCrc16);
            TmpGUILib.IxXmlNode.Intern(ValCrc32);
            TmpGUILib.IxXmlNode.Intern(ValIp);
            TmpGUILib.IxXmlNode.Intern(ValUdp);
            TmpGUILib.IxXmlNode.Intern(ValProtocolBegin);
            TmpGUILib.IxXmlNode.Intern(ValProtocolEnd);
            TmpGUILib.IxXmlNode.Intern(ValPayloadBegin);
            TmpGUILib.IxXmlNode.Intern(ValPayloadEnd);
        }
    }
}
