/*
 * Plain data classes that XmlSerializer maps to and from XML documents in one shared namespace,
 * with properties becoming child elements, attributes or element text according to their
 * attributes. VaultUser carries account details plus a nested Usage record, and its two helper
 * methods classify read-only accounts. Partialupload holds a uid and a list of Link entries, and
 * Job holds a single MiniLink. Link and MiniLink both declare the root name "link", so the
 * property's declared type decides which class a nested link element is read into.
 */
using System;
using System.Xml.Serialization;

namespace JalvaRia.SyncDrive.Domain.RESTModel
{
    [XmlRoot("user", Namespace = "http://dv.jalvaria.com/ns/1.0")]
    public class VaultUser
    {
        private string _phone = null;
        private string _email = null;
        private string _firstName = null;
        private string _lastName = null;
        private string _uid = null;
        private string _accountName = null;
        private string _notificationMethod = null;
        private string _accountStatus = null;
        private string _serviceLevel = null;
        /// <summary>
        /// Stays 0 when the repositoryCount element is absent, because an int cannot be null.
        /// </summary>
        private int _repoCount = 0;
        /// <summary>
        /// Remains null when the response has no usage element, so callers must check before
        /// reading allowed or total.
        /// </summary>
        private Usage _usage = null;

        [XmlElement]
        public string phone
        {
            get { return _phone; }
            set { _phone = value; }
        }

        [XmlElement]
        public string email
        {
            get { return _email; }
            set { _email = value; }
        }

        [XmlElement]
        public string firstName
        {
            get { return _firstName; }
            set { _firstName = value; }
        }

        [XmlElement]
        public string lastName
        {
            get { return _lastName; }
            set { _lastName = value; }
        }

        [XmlElement]
        public string uid
        {
            get { return _uid; }
            set { _uid = value; }
        }

        [XmlElement]
        public string accountName
        {
            get { return _accountName; }
            set { _accountName = value; }
        }

        [XmlElement]
        public string notificationMethod
        {
            get { return _notificationMethod; }
            set { _notificationMethod = value; }
        }

        [XmlElement]
        public string accountStatus
        {
            get { return _accountStatus; }
            set { _accountStatus = value; }
        }

        [XmlElement]
        public string serviceLevel
        {
            get { return _serviceLevel; }
            set { _serviceLevel = value; }
        }

        [XmlElement]
        public int repositoryCount
        {
            get { return _repoCount; }
            set { _repoCount = value; }
        }

        [XmlElement]
        public Usage usage
        {
            get { return _usage; }
            set { _usage = value; }
        }

        /// <summary>
        /// Both serviceLevel and accountStatus must be non-null, or CompareTo is called on null and
        /// throws NullReferenceException. CompareTo compares whole strings with case and culture
        /// rules. For example, serviceLevel "READONLY" with accountStatus "Active" gives true,
        /// while "READONLY-TERMINATED", "readonly" or status "Closed" give false.
        /// </summary>
        public bool IsReadOnly()
        {
            return (serviceLevel.CompareTo("READONLY") == 0 && 0 == accountStatus.CompareTo("Active"));
        }

        /// <summary>
        /// Has the same null precondition as IsReadOnly, and is true only for the exact level
        /// "READONLY-TERMINATED" with status "Active". Because the whole string is compared, at
        /// most one of the two methods can return true for a given user.
        /// </summary>
        public bool IsReadOnlyTeminated()
        {
            return (serviceLevel.CompareTo("READONLY-TERMINATED") == 0 && 0 == accountStatus.CompareTo("Active"));
        }
    }

    [XmlRoot("usage", Namespace = "http://dv.jalvaria.com/ns/1.0")]
    public class Usage
    {
        /// <summary>
        /// Both values default to 0 when their elements are missing.
        /// </summary>
        private long _allowed;
        private long _total;

        [XmlElement]
        public long allowed
        {
            get { return _allowed; }
            set { _allowed = value; }
        }

        [XmlElement]
        public long total
        {
            get { return _total; }
            set { _total = value; }
        }
    }

    /// <summary>
    /// Maps a userAuth document that pairs a user uid with a token string.
    /// </summary>
    [XmlRoot("userAuth", Namespace = "http://dv.jalvaria.com/ns/1.0")]
    public class TestUserAuth
    {
        private string _userUid;
        private string _token;

        [XmlElement]
        public string userUid
        {
            get { return _userUid; }
            set { _userUid = value; }
        }

        [XmlElement]
        public string token
        {
            get { return _token; }
            set { _token = value; }
        }
    }

    [XmlRoot("partialupload", Namespace = "http://dv.jalvaria.com/ns/1.0")]
    public class Partialupload
    {
        private string _uid = null;
        private Link[] _links = null;

        [XmlElement]
        public string uid
        {
            get { return _uid; }
            set { _uid = value; }
        }

        /// <summary>
        /// With XmlElement on an array, each entry is written as a repeated link element directly
        /// under partialupload, with no wrapping list element. The array is null when the response
        /// has no links.
        /// </summary>
        [XmlElement]
        public Link[] link
        {
            get { return _links; }
            set { _links = value; }
        }
    }

    [XmlRoot("link", Namespace = "http://dv.jalvaria.com/ns/1.0")]
    public class Link
    {
        private string _rel = null;
        private string _href = null;
        private string _range = null;

        /// <summary>
        /// rel, href and range are read from attributes on the link element itself, not from child
        /// elements.
        /// </summary>
        [XmlAttribute]
        public string rel
        {
            get { return _rel; }
            set { _rel = value; }
        }

        [XmlAttribute]
        public string href
        {
            get { return _href; }
            set { _href = value; }
        }

        [XmlAttribute]
        public string range
        {
            get { return _range; }
            set { _range = value; }
        }

        private int _length;
        private string _checksum;

        /// <summary>
        /// An int attribute, so it defaults to 0 when the attribute is missing.
        /// </summary>
        [XmlAttribute]
        public int length
        {
            get { return _length; }
            set { _length = value; }
        }

        [XmlAttribute]
        public string checksum
        {
            get { return _checksum; }
            set { _checksum = value; }
        }

        private string _content = null;

        /// <summary>
        /// XmlText puts the link element's inner text here, alongside its attributes.
        /// </summary>
        [XmlText]
        public string content
        {
            get { return _content; }
            set { _content = value; }
        }
    }

    /// <summary>
    /// Shares the "link" root name with Link but keeps only rel and the text body. When read into
    /// this class, any href, range, length or checksum attributes are skipped.
    /// </summary>
    [XmlRoot("link", Namespace = "http://dv.jalvaria.com/ns/1.0")]
    public class MiniLink
    {
        private string _rel = null;
        private string _body = null;

        [XmlAttribute]
        public string rel
        {
            get { return _rel; }
            set { _rel = value; }
        }

        [XmlText]
        public string body
        {
            get { return _body; }
            set { _body = value; }
        }
    }

    [XmlRoot("job", Namespace = "http://dv.jalvaria.com/ns/1.0")]
    public class Job
    {
        private MiniLink _link = null;
        private string _uid = null;
        private string _status = null;

        /// <summary>
        /// Typed as MiniLink, so a job's link keeps only its rel attribute and text.
        /// </summary>
        [XmlElement]
        public MiniLink link
        {
            get { return _link; }
            set { _link = value; }
        }

        [XmlElement]
        public string uid
        {
            get { return _uid; }
            set { _uid = value; }
        }

        [XmlElement]
        public string status
        {
            get { return _status; }
            set { _status = value; }
        }
    }
}
