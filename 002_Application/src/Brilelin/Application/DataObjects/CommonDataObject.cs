#pragma warning disable 1591, 1573, 0612, 0618

namespace BRILELIN.Application.DataObjects
{
	using System;
	using System.Xml.Serialization;
	using System.Xml.Schema;


	#region GlobalInfo后端返回数据类

	/// <summary>
	/// XmlRoot fixes the root element name that XmlSerializer uses, so renaming the class leaves
	/// the wire format unchanged. Renaming a public property does change its element name, because
	/// no XmlElement attributes override the property names.
	/// </summary>
	[System.SerializableAttribute()]
	[XmlRoot("RESPONSE_DOWNLOAD_DSPTXX")]
	public class DownloadDSPTXX : BaseDataObject 
	{
		/// <summary>
		/// All nineteen fields are strings, so dates, codes and numbers arrive as text and callers
		/// must parse them. A field whose element is missing from the XML stays null. Serializable
		/// also exposes these field names to runtime serializers, so renaming a field can affect
		/// stored or remoted data.
		/// </summary>
		private string dsptbmField;
		private string dsptmcField;
		private string icpField;
		private string dsptipField;
		private string dswzymField;
		private string zbdwmcField;
		private string zbdwswdjzhField;
		private string zbdwdzField;
		private string frdbField;
		private string frdbzjhmField;
		private string blrmcField;
		private string blrzjhmField;
		private string blrgddhField;
		private string blrsjhField;
		private string blryxField;
		private string zcdssjField;
		private string zcztField;
		private string zchField;
		private string szSwjgDmField;
		
		public string DSPTBM
		{
			get
			{
				return this.dsptbmField;
			}
			set
			{
				this.dsptbmField = value;
			}
		}
		
		public string DSPTMC
		{
			get
			{
				return this.dsptmcField;
			}
			set
			{
				this.dsptmcField = value;
			}
		}
		
		public string ICP
		{
			get
			{
				return this.icpField;
			}
			set
			{
				this.icpField = value;
			}
		}
		
		public string DSPTIP
		{
			get
			{
				return this.dsptipField;
			}
			set
			{
				this.dsptipField = value;
			}
		}
		
		public string DSWZYM
		{
			get
			{
				return this.dswzymField;
			}
			set
			{
				this.dswzymField = value;
			}
		}
		
		public string ZBDWMC
		{
			get
			{
				return this.zbdwmcField;
			}
			set
			{
				this.zbdwmcField = value;
			}
		}
		
		public string ZBDWSWDJZH
		{
			get
			{
				return this.zbdwswdjzhField;
			}
			set
			{
				this.zbdwswdjzhField = value;
			}
		}
		
		public string ZBDWDZ
		{
			get
			{
				return this.zbdwdzField;
			}
			set
			{
				this.zbdwdzField = value;
			}
		}
		
		public string FRDB
		{
			get
			{
				return this.frdbField;
			}
			set
			{
				this.frdbField = value;
			}
		}
		
		public string FRDBZJHM
		{
			get
			{
				return this.frdbzjhmField;
			}
			set
			{
				this.frdbzjhmField = value;
			}
		}
		
		public string BLRMC
		{
			get
			{
				return this.blrmcField;
			}
			set
			{
				this.blrmcField = value;
			}
		}
		
		public string BLRZJHM
		{
			get
			{
				return this.blrzjhmField;
			}
			set
			{
				this.blrzjhmField = value;
			}
		}
		
		public string BLRGDDH
		{
			get
			{
				return this.blrgddhField;
			}
			set
			{
				this.blrgddhField = value;
			}
		}
		
		public string BLRSJH
		{
			get
			{
				return this.blrsjhField;
			}
			set
			{
				this.blrsjhField = value;
			}
		}
		
		public string BLRYX
		{
			get
			{
				return this.blryxField;
			}
			set
			{
				this.blryxField = value;
			}
		}
		
		public string ZCDSSJ
		{
			get
			{
				return this.zcdssjField;
			}
			set
			{
				this.zcdssjField = value;
			}
		}
		
		public string ZCZT
		{
			get
			{
				return this.zcztField;
			}
			set
			{
				this.zcztField = value;
			}
		}
		
		public string ZCH
		{
			get
			{
				return this.zchField;
			}
			set
			{
				this.zchField = value;
			}
		}
		
		/// <summary>
		/// XmlSerializer writes the element as SZ_SWJG_DM, exactly as the property is named. The
		/// differently styled backing field name plays no part in XML.
		/// </summary>
		public string SZ_SWJG_DM
		{
			get
			{
				return this.szSwjgDmField;
			}
			set
			{
				this.szSwjgDmField = value;
			}
		}
	}

	/// <summary>
	/// After deserialization, the header, status or payload is null if its element was absent, so
	/// callers must check each one before reading its members.
	/// </summary>
	[System.SerializableAttribute()]
	public class GlobalInfoDataObject : BaseDataObject
	{
		
		private globalInfo globalInfoField;
		
		private returnStateInfo returnStateInfoField;
		
		private data dataField;
		
		/// <summary>
		/// C# allows the property and its type to share the name globalInfo, and the XML element
		/// takes the property name.
		/// </summary>
		public globalInfo globalInfo
		{
			get
			{
				return this.globalInfoField;
			}
			set
			{
				this.globalInfoField = value;
			}
		}
		
		public returnStateInfo returnStateInfo
		{
			get
			{
				return this.returnStateInfoField;
			}
			set
			{
				this.returnStateInfoField = value;
			}
		}
		
		public data data
		{
			get
			{
				return this.dataField;
			}
			set
			{
				this.dataField = value;
			}
		}
	}
	
	/// <summary>
	/// SBGlobal has the same shape as GlobalInfoDataObject, but it has no BaseDataObject base and
	/// uses the sbglobalInfo header. Its payload property is Data with a capital D, and XML names
	/// are case-sensitive. It therefore maps to a Data element rather than the data element of
	/// GlobalInfoDataObject, so the two envelopes are not interchangeable on the wire.
	/// </summary>
	[System.SerializableAttribute()]
	public class SBGlobal {
		
		private sbglobalInfo globalInfoField;
		
		private returnStateInfo returnStateInfoField;
		
		private data dataField;
		
		/// <summary>
		/// The property keeps the name globalInfo even though its type is sbglobalInfo, so both
		/// envelopes serialize their header under the same element name.
		/// </summary>
		public sbglobalInfo globalInfo {
			get {
				return this.globalInfoField;
			}
			set {
				this.globalInfoField = value;
			}
		}
		
		public returnStateInfo returnStateInfo {
			get {
				return this.returnStateInfoField;
			}
			set {
				this.returnStateInfoField = value;
			}
		}
		
		public data Data {
			get {
				return this.dataField;
			}
			set {
				this.dataField = value;
			}
		}
	}
	
	/// <summary>
	/// Compared with sbglobalInfo, this header has userName instead of userId and adds
	/// terminalCode, taxpayerId, authorizationCode, requestCode and responseCode.
	/// </summary>
	[System.SerializableAttribute()]
	public class globalInfo {
		
		private string terminalCodeField;
		
		private string appIdField;

		private string versionField;
		
		private string interfaceCodeField;
		
		private string userNameField;
		
		private string passWordField;
		
		private string taxpayerIdField;
		
		private string authorizationCodeField;
		
		private string requestCodeField;
		
		/// <summary>
		/// requestTime keeps whatever format the sender wrote, because nothing here parses or
		/// checks it.
		/// </summary>
		private string requestTimeField;
		
		private string responseCodeField;
		
		private string dataExchangeIdField;
		
		public string terminalCode {
			get {
				return this.terminalCodeField;
			}
            set {
				this.terminalCodeField = value;
			}
		}
		
		public string appId {
			get {
				return this.appIdField;
			}
			set {
				this.appIdField = value;
			}
		}
		
		public string version {
			get {
				return this.versionField;
			}
			set {
				this.versionField = value;
			}
		}
		
		public string interfaceCode {
			get {
				return this.interfaceCodeField;
			}
			set {
				this.interfaceCodeField = value;
			}
		}
		
		public string userName {
			get {
				return this.userNameField;
			}
			set {
				this.userNameField = value;
			}
		}
		
		public string passWord {
			get {
				return this.passWordField;
			}
			set {
				this.passWordField = value;
			}
		}
		
		public string taxpayerId {
			get {
				return this.taxpayerIdField;
			}
			set {
				this.taxpayerIdField = value;
			}
		}
		
		public string authorizationCode {
			get {
				return this.authorizationCodeField;
			}
			set {
				this.authorizationCodeField = value;
			}
		}
		
		public string requestCode {
			get {
				return this.requestCodeField;
			}
			set {
				this.requestCodeField = value;
			}
		}
		
		public string requestTime {
			get {
				return this.requestTimeField;
			}
			set {
				this.requestTimeField = value;
			}
		}
		
		public string responseCode {
			get {
				return this.responseCodeField;
			}
            set {
				this.responseCodeField = value;
			}
		}
		
		public string dataExchangeId {
			get {
				return this.dataExchangeIdField;
			}
			set {
				this.dataExchangeIdField = value;
			}
		}
	}

	/// <summary>
	/// This is the header held by SBGlobal. It carries seven string values and has userId where
	/// globalInfo has userName.
	/// </summary>
	[System.SerializableAttribute()]
	public class sbglobalInfo {
		
		private string appIdField;
		
		private string versionField;
		
		private string interfaceCodeField;
		
		private string userIdField;
		
		private string passWordField;
		
		private string requestTimeField;
		
		private string dataExchangeIdField;
		
		public string appId {
			get {
				return this.appIdField;
			}
			set {
				this.appIdField = value;
			}
		}
		
		public string version {
			get {
				return this.versionField;
			}
			set {
				this.versionField = value;
			}
		}
		
		public string interfaceCode {
			get {
				return this.interfaceCodeField;
			}
			set {
				this.interfaceCodeField = value;
			}
		}
		
		public string userId {
			get {
				return this.userIdField;
			}
			set {
				this.userIdField = value;
			}
		}
		
		public string passWord {
			get {
				return this.passWordField;
			}
			set {
				this.passWordField = value;
			}
		}
		
		public string requestTime {
			get {
				return this.requestTimeField;
			}
			set {
				this.requestTimeField = value;
			}
		}
		
		public string dataExchangeId {
			get {
				return this.dataExchangeIdField;
			}
			set {
				this.dataExchangeIdField = value;
			}
		}
	}

	/// <summary>
	/// Both envelopes embed this status pair. The class does not interpret returnCode or
	/// returnMessage, so deciding which codes mean success is left to callers.
	/// </summary>
	[System.SerializableAttribute()]
	public class returnStateInfo {
		
		private string returnCodeField;
		
		private string returnMessageField;
		
		public string returnCode {
			get {
				return this.returnCodeField;
			}
			set {
				this.returnCodeField = value;
			}
		}
		
		public string returnMessage {
			get {
				return this.returnMessageField;
			}
			set {
				this.returnMessageField = value;
			}
		}
	}
	
	/// <summary>
	/// These are three string values with no behavior, and neither envelope above declares a
	/// dataDescription property.
	/// </summary>
	[System.SerializableAttribute()]
	public class dataDescription {
		
		private string zipCodeField;
		
		private string encryptCodeField;
		
		private string codeTypeField;
		
		public string zipCode {
			get {
				return this.zipCodeField;
			}
            set {
				this.zipCodeField = value;
			}
		}
		
		public string encryptCode {
			get {
				return this.encryptCodeField;
			}
            set {
				this.encryptCodeField = value;
			}
		}
		
		public string codeType {
			get {
				return this.codeTypeField;
			}
			set {
				this.codeTypeField = value;
			}
		}
	}
	#endregion

}

#pragma warning restore 1591
