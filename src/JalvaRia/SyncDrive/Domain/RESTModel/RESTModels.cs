/*
 * Defines the XML data contracts that XmlSerializer maps to and from the vault service's REST
 * payloads. These cover folders and files with their versions, links, change records, custom
 * attributes and checksums, plus sessions, shares, repositories and users. Each class is a plain
 * set of properties over private fields with no logic, and the XML attributes alone decide element
 * names, attributes versus child elements, and text content. Array properties appear as repeated
 * child elements with no extra wrapping element. A nested object takes its element name from the
 * owning property's attribute, not from its own XmlRoot, which applies only when that object is
 * the document root.
 */
using System;
using System.Xml.Serialization;
using System.Xml;
using JalvaRia;
using JalvaRia.Common;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
	#region MediaVersions Helper Class
	/// <summary>
	/// Because the XmlElement attributes carry no names, each URLLink item appears as a link
	/// element and each Version as a version element, repeated directly under versions with no list
	/// element around them.
	/// </summary>
	[XmlRoot("versions", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class MediaVersions
	{
		URLLink[] _links;
		Version[] _versions;

		[XmlElement]
		public URLLink[] link
		{
			get { return _links; }
			set { _links = value; }
		}

		[XmlElement]
		public Version[] version
		{
			get { return _versions; }
			set { _versions = value; }
		}
	}
	#endregion

	#region Version Helper Class
	/// <summary>
	/// Inside this namespace the name Version resolves to this class and not System.Version,
	/// because the enclosing namespace is searched before the using System import.
	/// </summary>
	[XmlRoot(ElementName = "version", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class Version
	{
		string _uid;
		/// <summary>
		/// Value-type members such as size and deleted keep 0 and false when their element is
		/// absent, so a missing value can't be told apart from a real zero or false.
		/// </summary>
		long _size;
		bool _deleted;
		/// <summary>
		/// creationDate is kept as raw text, and no date parsing or format check happens here.
		/// </summary>
		string _creationDate;
		string _type;

		[XmlElement]
		public string uid
		{
			get { return _uid; }
			set { _uid = value; }
		}

		[XmlElement]
		public long size
		{
			get { return _size; }
			set { _size = value; }
		}

		[XmlElement]
		public bool deleted
		{
			get { return _deleted; }
			set { _deleted = value; }
		}

		[XmlElement]
		public string creationDate
		{
			get { return _creationDate; }
			set { _creationDate = value; }
		}

		[XmlElement]
		public string type
		{
			get { return _type; }
			set { _type = value; }
		}
	}
	#endregion

	#region URLLink Helper Class
	/// <summary>
	/// href binds to the element's text content while inSession and rel are attributes; inSession
	/// is a string, so whatever value arrives is kept without conversion.
	/// </summary>
	[XmlRoot(ElementName = "link", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class URLLink
	{
		string _href;
		string _inSession;
		string _rel;

		[XmlText]
		public string href
		{
			get { return _href; }
			set { _href = value; }
		}
		[XmlAttribute("inSession")]
		public string inSession
		{
			get { return _inSession; }
			set { _inSession = value; }
		}
		[XmlAttribute]
		public string rel
		{
			get { return _rel; }
			set { _rel = value; }
		}
	}
	#endregion

	#region VaultFolder
	/// <summary>
	/// Forms a recursive tree: child folders nest as repeated folder elements and files as repeated
	/// file elements directly inside the parent, so walking a whole hierarchy means recursing
	/// through folders.
	/// </summary>
	[XmlRoot(ElementName = "folder", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class VaultFolder
	{
		public Object Tag;

		string _name;
		string _parentPath;
		string _checksum;
		long _size;
		VaultFolder[] _folders;
		/// <summary>
		/// Maps one customAttribute element to a single Custom, whereas VaultFile maps the same
		/// element name to an array.
		/// </summary>
		Custom _filesystemWinName;
		VaultFile[] _files;
		Changes _changes;
		/// <summary>
		/// XmlSerializer parses versionCreated as an xs:dateTime value, so a malformed date fails
		/// deserialization of the whole folder, and an absent one leaves DateTime.MinValue.
		/// </summary>
		DateTime _versionCreated;
		bool _deleted;

		[XmlElement]
		public string name
		{
			set { _name = value; }
			get { return _name; }
		}

		[XmlElement]
		public string parentPath
		{
			set { _parentPath = value; }
			get { return _parentPath; }
		}

		[XmlElement]
		public string checksum
		{
			set { _checksum = value; }
			get { return _checksum; }
		}

		[XmlElement]
		public long size
		{
			set { _size = value; }
			get { return _size; }
		}

		[XmlElement("folder")]
		public VaultFolder[] folders
		{
			set { _folders = value; }
			get { return _folders; }
		}

		[XmlElement("customAttribute")]
		public Custom filesystemWinName
		{
			set { _filesystemWinName = value; }
			get { return _filesystemWinName; }
		}

		[XmlElement("file")]
		public VaultFile[] files
		{
			set { _files = value; }
			get { return _files; }
		}

		[XmlElement]
		public Changes changes
		{
			set { _changes = value; }
			get { return _changes; }
		}

		[XmlElement]
		public DateTime versionCreated
		{
			set { _versionCreated = value; }
			get { return _versionCreated; }
		}

		[XmlElement]
		public bool deleted
		{
			set { _deleted = value; }
			get { return _deleted; }
		}
	}
	#endregion

	#region FilesCollection
	/// <summary>
	/// Reads a files element whose file children fill the files array;
	/// RetryVaultProvider.CreateFile returns this type.
	/// </summary>
	[XmlRoot(ElementName = "files", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class FilesCollection
	{
		VaultFile[] _files;

		[XmlElement("file")]
		public VaultFile[] files
		{
			set { _files = value; }
			get { return _files; }
		}
	}
	#endregion

	#region VaultFile
	[XmlRoot(ElementName = "file", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class VaultFile
	{
		string _name;
		string _parentPath;
		string _checksum;
		string _baseChecksum;
		Custom[] _customAttributes;
		long _size;
		Changes _changes;
		bool _customAttributesChanged;
		/// <summary>
		/// The backing field is _fileContentChanged, but the serialized element name comes from the
		/// property, contentChanged.
		/// </summary>
		bool _fileContentChanged;
		string _contentType;
		DateTime _versionCreated;
		bool _deleted;
		/// <summary>
		/// links uses the Link type, not URLLink, so links on a file and links in a versions list
		/// bind to different classes.
		/// </summary>
		Link[] _links;

		[XmlElement]
		public string name
		{
			set { _name = value; }
			get { return _name; }
		}

		[XmlElement]
		public string parentPath
		{
			set { _parentPath = value; }
			get { return _parentPath; }
		}

		[XmlElement]
		public string checksum
		{
			set { _checksum = value; }
			get { return _checksum; }
		}

		[XmlElement]
		public string baseChecksum
		{
			set { _baseChecksum = value; }
			get { return _baseChecksum; }
		}

		[XmlElement("customAttribute")]
		public Custom[] customAttributes
		{
			set { _customAttributes = value; }
			get { return _customAttributes; }
		}

		[XmlElement]
		public long size
		{
			set { _size = value; }
			get { return _size; }
		}

		[XmlElement]
		public Changes changes
		{
			set { _changes = value; }
			get { return _changes; }
		}

		[XmlElement]
		public bool customAttributesChanged
		{
			set { _customAttributesChanged = value; }
			get { return _customAttributesChanged; }
		}

		[XmlElement]
		public bool contentChanged
		{
			set { _fileContentChanged = value; }
			get { return _fileContentChanged; }
		}

		[XmlElement]
		public string contentType
		{
			set { _contentType = value; }
			get { return _contentType; }
		}

		[XmlElement]
		public DateTime versionCreated
		{
			set { _versionCreated = value; }
			get { return _versionCreated; }
		}

		[XmlElement]
		public bool deleted
		{
			set { _deleted = value; }
			get { return _deleted; }
		}

		[XmlElement("link")]
		public Link[] links
		{
			set { _links = value; }
			get { return _links; }
		}
	}
	#endregion

	#region ContentToken
	/// <summary>
	/// Maps a content element with contentToken, checksum and size as child elements; size stays 0
	/// when absent.
	/// </summary>
	[XmlRoot(ElementName = "content", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class ContentToken
	{
		string _contentToken;
		string _checksum;
		long _size;

		[XmlElement]
		public string contentToken
		{
			set { _contentToken = value; }
			get { return _contentToken; }
		}

		[XmlElement]
		public string checksum
		{
			set { _checksum = value; }
			get { return _checksum; }
		}

		[XmlElement]
		public long size
		{
			set { _size = value; }
			get { return _size; }
		}
	}
	#endregion


	#region Changes Helper class
	// Changes
	[XmlRoot(ElementName = "changes")]
	public class Changes
	{
		/// <summary>
		/// Changes, Change and Detail declare no namespace on their XmlRoot, which matters only
		/// when one of them is serialized on its own as the document root.
		/// </summary>
		Change[] _change;

		[XmlElement]
		public Change[] change
		{
			set { _change = value; }
			get { return _change; }
		}
	}

	// Change
	[XmlRoot(ElementName = "change")]
	public class Change
	{
		/// <summary>
		/// type is an attribute on the change element, and each change holds at most one detail
		/// child.
		/// </summary>
		string _type;
		Detail _detail;

		[XmlAttribute]
		public string type
		{
			set { _type = value; }
			get { return _type; }
		}

		[XmlElement]
		public Detail detail
		{
			set { _detail = value; }
			get { return _detail; }
		}
	}

	// Detail
	[XmlRoot(ElementName = "detail")]
	public class Detail
	{
		/// <summary>
		/// A detail carries its name as an attribute and its value as the element text, the same
		/// shape as Custom.
		/// </summary>
		string _name;
		string _value;

		[XmlAttribute]
		public string name
		{
			set { _name = value; }
			get { return _name; }
		}

		[XmlText]
		public string value
		{
			set { _value = value; }
			get { return _value; }
		}
	}
	#endregion

	#region Custom Helper class
	/// <summary>
	/// A single name/value pair: name is the attribute and value is the text content of a
	/// customAttribute element.
	/// </summary>
	[XmlRoot(ElementName = "customAttribute", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class Custom
	{
		string _name;
		string _value;

		[XmlAttribute]
		public string name
		{
			get { return _name; }
			set { _name = value; }
		}
		[XmlText]
		public string value
		{
			get { return _value; }
			set { _value = value; }
		}
	}
	#endregion

	#region ChecksumCollection Helper Class
	/// <summary>
	/// Each item nests as a checksum element, named after the property; the sum root name on
	/// Checksum applies only when a Checksum is serialized on its own.
	/// </summary>
	[XmlRoot(ElementName = "checksums", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class Checksums
	{
		Checksum[] _checksum;

		[XmlElement]
		public Checksum[] checksum
		{
			set { _checksum = value; }
			get { return _checksum; }
		}
	}
	#endregion

	#region Checksum Helper Class
	[XmlRoot(ElementName = "sum", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class Checksum
	{
		/// <summary>
		/// The value property is backed by _sum and serializes as a value attribute; mysum is a
		/// separate attribute beside it.
		/// </summary>
		string _sum;
		string _path;
		string _mysum;
		Fragment _fragment;

		[XmlAttribute]
		public string value
		{
			set { _sum = value; }
			get { return _sum; }
		}

		[XmlAttribute]
		public string path
		{
			set { _path = value; }
			get { return _path; }
		}

		[XmlAttribute]
		public string mysum
		{
			set { _mysum = value; }
			get { return _mysum; }
		}

		/// <summary>
		/// Fragment has no XmlRoot, so this attribute is what names the single optional fragment
		/// child.
		/// </summary>
		[XmlElement("fragment")]
		public Fragment fragment
		{
			set { _fragment = value; }
			get { return _fragment; }
		}
	}
	#endregion

	#region Fragment Helper Class
	/// <summary>
	/// offset is a long while length is an int, so a fragment can start at 3000000000 but its
	/// length must stay at or below 2147483647; all four members are attributes.
	/// </summary>
	public class Fragment
	{
		string _nonce;
		int _length;
		long _offset;
		string _checksum;

		[XmlAttribute]
		public string nonce
		{
			set { _nonce = value; }
			get { return _nonce; }
		}

		[XmlAttribute]
		public int length
		{
			set { _length = value; }
			get { return _length; }
		}

		[XmlAttribute]
		public long offset
		{
			set { _offset = value; }
			get { return _offset; }
		}

		[XmlAttribute]
		public string checksum
		{
			set { _checksum = value; }
			get { return _checksum; }
		}
	}
	#endregion

	#region Session Helper Class
	/// <summary>
	/// A session nests a whole repository element rather than just a repository name.
	/// </summary>
	[XmlRoot(ElementName = "session", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class Session
	{
		string _uid;
		Repository _repository;
		
		[XmlElement]
		public string uid
		{
			set { _uid = value; }
			get { return _uid; }
		}
		
		[XmlElement]
		public Repository repository
		{
			set { _repository = value; }
			get { return _repository; }
		}
	}
	#endregion

	#region SessionCollection Helper Class
	[XmlRoot(ElementName = "sessions", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class SessionCollection
	{
		Session[] _sessions;

		[XmlElement("session")]
		public Session[] sessions
		{
			set { _sessions = value; }
			get { return _sessions; }
		}
	}
	#endregion

	/* Share */
	#region Share Helper Class
	[XmlRoot(ElementName="shareAuth", Namespace="http://dv.jalvaria.com/ns/1.0")]
	public class ShareAuth
	{
		/// <summary>
		/// ShareAuth pairs shareName and token as two child elements of shareAuth.
		/// </summary>
		string _shareName;
		string _token;

		[XmlElement]
		public string shareName
		{
			set { _shareName = value; }
			get { return _shareName; }
		}

		[XmlElement]
		public string token
		{
			set { _token = value; }
			get { return _token; }
		}
	}
	/// <summary>
	/// repository is a plain string here, unlike Session, which nests a Repository object;
	/// expirationDate is also kept as unparsed text.
	/// </summary>
	[XmlRoot(ElementName="share", Namespace="http://dv.jalvaria.com/ns/1.0")]
	public class Share
	{
		string _uid;
		string _description;
		string _repository;
		string _path;
		string _emailAddress;
		string _expirationDate;
		
		[XmlElement]
		public string uid
		{
			set { _uid = value; }
			get { return _uid; }
		}
		
		[XmlElement]
		public string description
		{
			set { _description = value; }
			get { return _description; }
		}
		
		[XmlElement]
		public string repository
		{
			set { _repository = value; }
			get { return _repository; }
		}
		
		[XmlElement]
		public string path
		{
			set { _path = value; }
			get { return _path; }
		}

		[XmlElement]
		public string emailAddress
		{
			set { _emailAddress = value; }
			get { return _emailAddress; }
		}
		
		[XmlElement]
		public string expirationDate
		{
			set { _expirationDate = value; }
			get { return _expirationDate; }
		}
	}
	[XmlRoot(ElementName = "shares", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class ShareCollection
	{
		Share[] _shares;

		[XmlElement("share")]
		public Share[] shares
		{
			set { _shares = value; }
			get { return _shares; }
		}
	}
	#endregion
	
	#region Repository Helper Class
	/// <summary>
	/// lastModified is parsed as a date, so an unreadable value fails deserialization, while
	/// totalUsage defaults to 0 when absent.
	/// </summary>
	[XmlRoot(ElementName = "repository", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class Repository
	{
		string _name;
		long _totalUsage;
		DateTime _lastModified;

		[XmlElement]
		public string name
		{
			set { _name = value; }
			get { return _name; }
		}

		[XmlElement]
		public long totalUsage
		{
			set { _totalUsage = value; }
			get { return _totalUsage; }
		}

		[XmlElement]
		public DateTime lastModified
		{
			set { _lastModified = value; }
			get { return _lastModified; }
		}
	}
	#endregion

	#region RepositoryCollection Helper Class
	[XmlRoot(ElementName = "repositories", Namespace = "http://dv.jalvaria.com/ns/1.0")]
	public class RepositoryCollection
	{
		Repository[] _repositories;

		[XmlElement("repository")]
		public Repository[] repositories
		{
			set { _repositories = value; }
			get { return _repositories; }
		}
	}
	#endregion

	#region UserCollection Helper Class
	/// <summary>
	/// total and start are attributes on the users element, read alongside the repeated user
	/// children; total is a long, start is an Int32, and both stay 0 when missing.
	/// </summary>
	[XmlRoot(ElementName="users", Namespace="http://dv.jalvaria.com/ns/1.0")]
	public class UserCollection
	{
		long _total;
		Int32 _start;
		VaultUser[] _users;

		[XmlAttribute]
		public long total
		{
			set { _total = value; }
			get { return _total; }
		}
		
		[XmlAttribute]
		public Int32 start
		{
			set { _start = value; }
			get { return _start; }
		}

		[XmlElement("user")]
		public VaultUser[] users
		{
			set { _users = value; }
			get { return _users; }
		}
	}
	#endregion

}
