/*
 * Builds the DAV-namespaced XML for one entry of a multistatus listing: a response holding an href
 * and one propstat, which pairs a prop block with a fixed 200 status. The base constructor fills
 * prop with empty author and bigbox elements, the display name, creation and last-modified dates,
 * and an empty resourcetype. The parts are public fields, so WebDavCollection can put a collection
 * marker into resourcetype and WebDavFile can append content length and type to prop after the
 * base constructor has run. AsXml hands out the live response element, not a copy.
 */
using System;
using System.Xml.Linq;

namespace TORTELIO.Storage.Server.Api.Host.Models
{
    public class WebDavElement
    {
        /// <summary>
        /// The DAV: namespace is shared by every element built here and by WebDavService, so all
        /// names end up in the same namespace.
        /// </summary>
        public static XNamespace Dav = (XNamespace)@"DAV:";

        public XElement Response;
        public XElement Href;
        public XElement PropStat;
        public XElement Prop;
        public XElement Status;

        public XElement CreationDate;
        public XElement DisplayName;

        public XElement GetLastModified;

        public XElement ResourceType;

        public XElement SupportedLock;

        public WebDavElement(string path, DateTime creationDate, string name, DateTime lastModified)
        {
            var author = new XElement(Dav + "author", string.Empty);
            var bigbox = new XElement(Dav + "bigbox", string.Empty);

            DisplayName = new XElement(Dav + "displayname", name);
            // LINQ to XML writes a DateTime value in XML Schema date-time form.
            CreationDate = new XElement(Dav + "creationdate", creationDate);
            GetLastModified = new XElement(Dav + "getlastmodified", lastModified);
            ResourceType = new XElement(Dav + "resourcetype");
            Prop = new XElement(
                Dav + "prop",
                author,
                bigbox,
                DisplayName,
                CreationDate,
                GetLastModified,
                ResourceType);

            // The status is always 200 here; not-found entries are built elsewhere without this
            // class.
            Status = new XElement(Dav + "status", "HTTP/1.1 200 OK");
            PropStat = new XElement(Dav + "propstat", Prop, Status);

            Href = new XElement(Dav + "href", path);

            Response = new XElement(Dav + "response", Href, PropStat);
        }

        public override string ToString()
        {
            return Response.ToString();
        }

        public XElement AsXml()
        {
            return Response;
        }
    }

    public class WebDavCollection : WebDavElement
    {
        public WebDavCollection(string path, DateTime creationDate, string name, DateTime lastModified)
            : base(path, creationDate, name, lastModified)
        {
            // An empty resourcetype marks a plain resource; this child element is what marks the
            // entry as a collection.
            ResourceType.Add(new XElement(Dav + "collection"));
        }
    }


    public class WebDavFile : WebDavElement
    {
        public XElement GetContentLength;
        public XElement GetContentType;
        public XElement GetETag;

        public WebDavFile(
            string path,
            DateTime creationDate,
            string name,
            DateTime lastModified,
            long contentLength,
            string contentType)
            : base(path, creationDate, name, lastModified)
        {
            GetContentLength = new XElement(Dav + "getcontentlength", contentLength);
            GetContentType = new XElement(Dav + "getcontenttype", contentType);

            // The new elements go after resourcetype, at the end of the prop block.
            Prop.Add(GetContentLength, GetContentType);
        }
    }
}
