using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;
using iText.Kernel.Geom;

namespace iTextLib
{
    #region Models

    public class ITextDocumentData
    {
        public ITextDocumentData()
        {
            FieldsNames = new List<string>();
            Placeholders = new List<ITextPlaceholderDetails>();
            SignedFields = new List<ITextSignedFieldDetails>();
        }

        public int FieldsCount { get; set; }
        public int SignedFieldsCount { get; set; }
        public List<string> FieldsNames { get; set; }
        public Exception Exception { get; set; }
        public bool IsSuccessful { get { return this.Exception == null; } }
        public bool IsLocked { get; set; }
        public List<ITextPlaceholderDetails> Placeholders { get; set; }
        public bool ContainsPlaceholders { get { return Placeholders != null && Placeholders.Count > 0; } }
        public List<ITextSignedFieldDetails> SignedFields { get; set; }
        public int PagesCount { get; set; }
        public ITextPageDetails PageDetails { get; set; }
    }

    public class ITextPageDetails
    {
        public float Width { get; set; }
        public float Height { get; set; }
    }

    public class ITextFieldDetails
    {
        public string Name { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public int Page { get; set; }
    }

    public class ITextPlaceholderDetails : ITextFieldDetails
    {}

    public class ITextSignedFieldDetails : ITextFieldDetails { }

    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
    [DebuggerNonUserCode()]
    [CompilerGenerated()]
    internal class ITextResources
    {

        private static System.Resources.ResourceManager resourceMan;

        private static System.Globalization.CultureInfo resourceCulture;

        internal ITextResources()
        {
        }

        [DebuggerNonUserCode()]
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    System.Resources.ResourceManager temp = new System.Resources.ResourceManager("iTextLib.ITextResources", typeof(ITextResources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [DebuggerNonUserCode()]
        [EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static byte[] FreeSans
        {
            get
            {
                object obj = ResourceManager.GetObject("FreeSans", resourceCulture);
                return ((byte[])(obj));
            }
        }
    }

    #endregion
}
