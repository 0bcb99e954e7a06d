using Microsoft.AspNetCore.Mvc;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace TORTELIO.Storage.Server.Api.Host.Models
{
    /// <summary>
    /// Writes a WebDAV response with status, headers and body from XML, a string, bytes or a
    /// callback.
    /// </summary>
    public class WebDavResult : ActionResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WebDavResult"/> class.
        /// </summary>
        public WebDavResult()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebDavResult"/> class.
        /// </summary>
        public WebDavResult(Action<ControllerContext> content)
        {
            Content = content;
        }

        /// <summary>
        /// Gets or sets the status code.
        /// </summary>
        public HttpStatusCode? StatusCode { get; set; }
        /// <summary>
        /// Gets or sets the result. It can be action, string, stream, or xdocument
        /// </summary>
        public object Content { get; set; }
        /// <summary>
        /// Gets or sets headers.
        /// </summary>
        public Dictionary<string,string> Headers { get; set; }
        /// <summary>
        /// Gets or sets the type of the content.
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// Executes the result operation
        /// </summary>
        public override void ExecuteResult(ActionContext context)
        {
            var response = context.HttpContext.Response;
            response.StatusCode = StatusCode != null ? (int)StatusCode : (int)HttpStatusCode.OK;
            if (Headers != null && Headers.Count > 0)
            {
                foreach (var header in Headers)
                {
                    // Headers.Add throws if the header already exists on the response.
                    response.Headers.Add(header.Key, header.Value);
                }
            }

            var result = new byte[0];

            if (Content is XDocument)
            {
                // Content is replaced by its root, so running the result twice sees an XElement.
                Content = ((XDocument)Content).Root;
            }

            if (Content is XElement)
            {
                ContentType = "text/xml";
                using (MemoryStream memoryStream = new MemoryStream())
                {
                    ((XElement)Content).Save(memoryStream);
                    memoryStream.Position = 0;
                    result = memoryStream.ToArray();
                }
            } else if (Content is string)
            {
                result = Encoding.UTF8.GetBytes(Content as string);
            } else if (Content is byte[])
            {
                result = Content as byte[];
            } else if (Content is Action<ActionContext>)
            {
                (Content as Action<ActionContext>)(context);
            } else if (Content is Action<ControllerContext> controllerCallback)
            {
                controllerCallback(context as ControllerContext ?? new ControllerContext(context));
            }

            if (result.Length > 0)
            {
                if (response.Body is MemoryStream stream)
                {
                    stream.Write(result);
                    stream.Position = 0;
                }
                else
                {
                    response.BodyWriter.Write(result);
                }
            }

            if (ContentType != null)
            {
                response.ContentType = ContentType;
            }
        }
    }
}
