/*
 * An MVC action result that writes a CalDAV-style reply. It sets the status, copies the extra
 * headers and adds a DAV capability header, then turns Content into a UTF-8 body, removes a
 * leading byte order mark and writes it. An XDocument is reduced to its root element, and an
 * XElement is serialized with ConvertToString and forces the content type to text/xml. A string is
 * used as is and a byte array is decoded as UTF-8. Content of any other type writes no body.
 */
using Microsoft.AspNetCore.Mvc;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace TORTELIO.Storage.Server.Api.Host.Models
{
    public class CalDavResult : ActionResult
    {
        /// <summary>
        /// Decoding the UTF-8 preamble gives the single byte order mark character U+FEFF, which
        /// ExecuteResult strips from the start of the text before encoding.
        /// </summary>
        private static readonly string _byteOrderMarkUtf8 = Encoding.UTF8.GetString(Encoding.UTF8.GetPreamble());

        /// <summary>
        /// Initializes a new instance of the <see cref="CalDavResult"/> class.
        /// </summary>
        public CalDavResult()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CalDavResult"/> class.
        /// </summary>
        public CalDavResult(Action<ControllerContext> content)
        {
            this.Content = content;
        }

        /// <summary>
        /// Gets or sets the status code.
        /// </summary>
        public HttpStatusCode? Status { get; set; }
        /// <summary>
        /// Gets or sets the result. It can be action, string, stream, or xdocument
        /// </summary>
        public object Content { get; set; }
        /// <summary>
        /// Gets or sets headers.
        /// </summary>
        public Dictionary<string, string> Headers { get; set; }
        /// <summary>
        /// Gets or sets the type of the content.
        /// </summary>
        public string ContentType { get; set; }
        /// <summary>
        /// Gets the result
        /// </summary>
        public static string ConvertToString(XElement el)
        {
            // A reader over the element, moved to its content, sits on the element itself, so
            // ReadOuterXml returns the element's full markup including its own tags, with no XML
            // declaration.
            XmlReader reader = el.CreateReader();
            reader.MoveToContent();
            return reader.ReadOuterXml();
        }
        /// <summary>
        /// Executes the result operation
        /// </summary>
        public override void ExecuteResult(ActionContext context)
        {
            var response = context.HttpContext.Response;
            // A null Status means 200 OK.
            response.StatusCode = Status.HasValue ? (int)Status.Value : (int)HttpStatusCode.OK;
            if (Headers != null && Headers.Count > 0)
            {
                foreach (var header in Headers)
                {
                    // Headers already on the response are kept and the caller's value is skipped,
                    // because Add on the header dictionary would throw for a duplicate key.
                    if (!response.Headers.ContainsKey(header.Key))
                    {
                        response.Headers.Add(header.Key, header.Value);
                    }
                }
            }

            // Sent on every reply, listing the DAV compliance classes and the calendar extensions
            // the server advertises.
            response.Headers.Add("DAV", "1, 2, 3, calendar-access, calendar-schedule, calendar-proxy");


            object model = Content;

            string result = string.Empty;
            if (model is XDocument)
            {
                // A document is handled through its root element, so any XML declaration it held
                // is not written.
                model = ((XDocument)model).Root;
            }

            if (model is XElement)
            {
                // This replaces any ContentType the caller set, because XML content always goes
                // out as text/xml.
                ContentType = "text/xml";
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    XElement el = (XElement)model;
                    // строка-результат
                    result = ConvertToString(el);
                }
            }
            else if (model is string)
            {
                result = model as string;
            }
            else if (model is byte[])
            {
                // The bytes are decoded here and encoded again below, so a UTF-8 byte order mark
                // at the start of the array is dropped on the way.
                result = Encoding.UTF8.GetString(model as byte[]);
            }
            else if (model is Action<ActionContext>)
            {
                throw new NotImplementedException();
            }

            // The comparison is ordinal, so only the exact U+FEFF character matches and culture
            // rules cannot treat it as ignorable.
            if (result.StartsWith(_byteOrderMarkUtf8, StringComparison.Ordinal))
            {
                var lenghtOfByteOrderMark = _byteOrderMarkUtf8.Length;
                result = result.Remove(0, lenghtOfByteOrderMark);
            }

            var resultData = Encoding.UTF8.GetBytes(result);

            // An empty result writes nothing, so the body stays empty and only the status and
            // headers are sent.
            if (resultData.Length > 0)
            {
                if (response.Body is MemoryStream stream)
                {
                    stream.Write(resultData);
                    // A body that is a MemoryStream is rewound after writing, so whatever reads it
                    // next starts at the first byte.
                    stream.Position = 0;
                }
                else
                {
                    response.BodyWriter.Write(resultData);
                }
            }

            // A null ContentType leaves the response's content type unchanged.
            if (ContentType != null)
            {
                response.ContentType = ContentType;
            }
        }
    }
}
