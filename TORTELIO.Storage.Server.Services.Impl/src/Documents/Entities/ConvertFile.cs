/*
 * Defines the data-contract shapes of a file conversion request. They are the top-level conversion
 * settings, an optional thumbnail section, and an optional spreadsheet layout section with nested
 * margins and page size. The attributes fix the serialized member names and set an empty
 * namespace, so a receiver sees the wire names, not the C# names. Members marked IsRequired must
 * be present in incoming data. Members with EmitDefaultValue false are left out while they hold
 * null, so an unset password, thumbnail, layout or token produces no element.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace TORTELIO.Storage.Server.Services.Impl.Documents.Entities
{
    /// <summary>
    /// The contract name given here is the one written to serialized output.
    /// </summary>
    [Serializable, DataContract (Name = "Converion", Namespace = "")]
    public class ConvertFile
    {
        [DataMember (Name = "async")]
        public bool Async { get;set; }

        /// <summary>
        /// IsRequired makes deserialization fail when this element is absent; on serialization the
        /// member is still written even when it is null.
        /// </summary>
        [DataMember (Name = "filetype", IsRequired = true)]
        public string FileType { get;set; }

        [DataMember (Name = "key", IsRequired = true)]
        public string Key { get;set; }

        [DataMember (Name = "outputtype", IsRequired = true)]
        public string OutputType { get;set; }

        [DataMember (Name = "password", EmitDefaultValue = false)]
        public string Password { get;set; }

        [DataMember (Name = "title")]
        public string Title { get;set; }

        [DataMember (Name = "thumbnail", EmitDefaultValue = false)]
        public ThumbnailData Thumbnail { get;set; }

        [DataMember (Name = "spreadsheetLayout", EmitDefaultValue = false)]
        public SpreadsheetLayout SpreadsheetLayout { get;set; }

        [DataMember (Name = "url", IsRequired = true)]
        public string Url { get;set; }

        [DataMember (Name = "region", IsRequired = true)]
        public string Region { get;set; }

        /// <summary>
        /// Token starts as null and, with EmitDefaultValue false, is emitted only once it is set.
        /// </summary>
        [DataMember (Name = "token", EmitDefaultValue = false)]
        public string Token { get;set; } = null;
    }

    /// <summary>
    /// The debugger shows a thumbnail as height by width, e.g. Height 100 and Width 200 display as
    /// 100x200.
    /// </summary>
    [Serializable, DataContract (Name = "thumbnail", Namespace = ""), DebuggerDisplay ("{Height}x{Width}")]
    public class ThumbnailData
    {
        /// <summary>
        /// These are public fields rather than properties, and EmitDefaultValue is left on, so zero
        /// values are serialized like any other.
        /// </summary>
        [DataMember (Name = "aspect")]
        public int Aspect = 0;

        [DataMember (Name = "first")]
        public bool First;

        [DataMember (Name = "height")]
        public int Height = 0;

        [DataMember (Name = "width")]
        public int Width = 0;

        [DataMember (Name = "format")]
        public int Format = 0;
    }

    [Serializable, DataContract (Name = "spreadsheetLayout", Namespace = ""), DebuggerDisplay ("SpreadsheetLayout {IgnorePrintArea} {Orientation} {FitToHeight} {FitToWidth} {Headings} {GridLines}")]
    public class SpreadsheetLayout
    {
        [DataMember (Name = "ignorePrintArea")]
        public bool IgnorePrintArea = false;

        [DataMember (Name = "orientation")]
        public string Orientation = null;

        /// <summary>
        /// FitToHeight and FitToWidth have no initializer and start at 0.
        /// </summary>
        [DataMember (Name = "fitToHeight")]
        public int FitToHeight;

        [DataMember (Name = "fitToWidth")]
        public int FitToWidth;

        [DataMember (Name = "headings")]
        public bool Headings = false;

        [DataMember (Name = "gridLines")]
        public bool GridLines = false;

        /// <summary>
        /// Margins and PageSize start as null and, since EmitDefaultValue is not turned off, are
        /// written as null elements when unset.
        /// </summary>
        [DataMember (Name = "margins")]
        public LayoutMargins Margins;

        [DataMember (Name = "pageSize")]
        public LayoutPageSize PageSize;

        [Serializable, DataContract (Name = "margins", Namespace = ""), DebuggerDisplay ("Margins {Top} {Right} {Bottom} {Left}")]
        public class LayoutMargins
        {
            /// <summary>
            /// Margin values are plain strings, so no unit or format is enforced here.
            /// </summary>
            [DataMember (Name = "left")]
            public string Left;

            [DataMember (Name = "right")]
            public string Right;

            [DataMember (Name = "top")]
            public string Top;

            [DataMember (Name = "bottom")]
            public string Bottom;
        }

        [Serializable, DataContract (Name = "pageSize", Namespace = ""), DebuggerDisplay ("PageSize {Width} {Height}")]
        public class LayoutPageSize
        {
            [DataMember (Name = "height")]
            public string Height;

            [DataMember (Name = "width")]
            public string Width;
        }
    }
}
