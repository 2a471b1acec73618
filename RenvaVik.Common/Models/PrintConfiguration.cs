/*
 * Carries every setting for one print job as a mutable bag of properties, passed to the PDF
 * conversion and PDF printing contracts. Many rendering options sit in private backing fields with
 * starting values, so an object built without any setter still has an engine, media, resolution
 * and a set of link and cache flags. Auto-properties without a field start at their type's
 * default: null, 0, false or the first enum member. Move, magnify, rotate and translate values are
 * stored as strings, so any parsing is left to the code that reads them.
 */
using System;
using System.Drawing.Printing;
using RenvaVik.Common.Resources;

namespace RenvaVik.Common.Models
{
    public class PrintConfiguration
    {
        /// <summary>
        /// These backing fields are what the getters return until a setter runs; the string fields
        /// start empty rather than null, though a setter can still store null.
        /// </summary>
        string _Engine = "Gecko";
        string _Media = "Print";
        string _PrintableMediaBoxSize = "";
        string _RectMoveX = "";
        string _RectMoveY = "";
        string _MagnifyScaleX = "";
        string _MagnifyScaleY = "";
        string _MagnifyAnchorX = "";
        string _MagnifyAnchorY = "";
        /// <summary>
        /// DotsPerInch starts at 96 and is a double, so fractional resolutions can be stored.
        /// </summary>
        double _DotsPerInch = 96;
        string _RotationAngle = "";
        string _RotationAnchorX = "";
        string _RotationAnchorY = "";
        string _TranslateX = "";
        string _TranslateY = "";
        /// <summary>
        /// ImageQuality starts at 101, and its setter applies no range check, so any int, negative
        /// ones included, is stored as given.
        /// </summary>
        int _ImageQuality = 101;
        bool _AddLinks = true;
        bool _TargetLinks = true;
        bool _UseNoCache = true;
        bool _NoSnapRounding = true;
        /// <summary>
        /// PaperSizeMeasure starts at 100; like every setter here, it stores the value without
        /// checking it.
        /// </summary>
        int _PaperSizeMeasure = 100;
        /// <summary>
        /// Duplex is the System.Drawing.Printing enum, and this field starts at Duplex.Default.
        /// </summary>
        Duplex _DocumentDuplexType = Duplex.Default;
        /// <summary>
        /// Print Content / File path
        /// </summary>
        public String printContent { get; set; }
        /// <summary>
        /// (HTML, Base64, PlainText)
        /// </summary>
        public ContentType printContentType { get; set; }
        /// <summary>
        /// Printer details
        /// </summary>
        public Printer printDetails { get; set; }

        // Set Print orientation,page size and pages count start
        /// <summary>
        /// Printer Name
        /// </summary>
        public string PrinterName { get; set; }
        /// <summary>
        /// Auto-properties from here on start at type defaults: IsDefaultPrinter false,
        /// PrintFileName null and each margin 0.
        /// </summary>
        public bool IsDefaultPrinter { get; set; }
        public string PrintFileName { get; set; }
        /// <summary>
        /// PrintRange resolves to the enum in this namespace, not
        /// System.Drawing.Printing.PrintRange, because members of the enclosing namespace are found
        /// before using directives; when unset it is ALL.
        /// </summary>
        public PrintRange DocumentPrintRange { get; set; }
        public float TopMargin { get; set; }
        public float BottomMargin { get; set; }
        public float LeftMargin { get; set; }
        public float RightMargin { get; set; }
        /// <summary>
        /// SelectedPages is free text with no format enforced here, and it stays null until set.
        /// </summary>
        public String SelectedPages { get; set; }

        /// <summary>
        /// When unset, the scale type is FIT, the first PageScaleType member.
        /// </summary>
        public PageScaleType DocumentPageScaleType { get; set; }
        public bool IsAutoCenter { get; set; }
        public bool IsAutoRotate { get; set; }
        public bool IsLandscape { get; set; }
        public bool IsPrintToFile { get; set; }
        public bool IsPrintBackGround { get; set; }
        public string DocumentPaperSource { get; set; }
        public string DocumentPaperSize { get; set; }
        public float PageWidth { get; set; }
        public float PageHeight { get; set; }
        /// <summary>
        /// Copies is a short that starts at 0, not 1, so a configuration built without setting it
        /// asks for zero copies.
        /// </summary>
        public short Copies { get; set; }
        public bool IsCollate { get; set; }
        public string Header { get; set; }
        public string PageFooter { get; set; }
        public string ReportType { get; set; }
        public string SiteID { get; set; }
        public string LWUserID { get; set; }
        public string OrderNo { get; set; }
        /// <summary>
        /// PrintMeasure is separate from PaperSizeMeasure and, unlike that one, starts at 0.
        /// </summary>
        public int PrintMeasure { get; set; }
        public string RawCommand { get; set; }
        public int AvailableMaxHeight { get; set; }
        public bool ByPassHTMLValidation { get; set; }
        /// <summary>
        /// Timeout starts at 0, and this class fixes no unit for it.
        /// </summary>
        public int Timeout { get; set; }
        // Set Print orientation,page size and pages count end

        // flags to usethe webbrowser
        public Boolean HostWebBrowser { get; set; }
        /// <summary>
        /// Each explicit property below only reads and writes its backing field; all it adds over
        /// an auto-property is the starting value set on the field.
        /// </summary>
        public string PrintableMediaBoxSize
        {
            get { return _PrintableMediaBoxSize; }
            set { _PrintableMediaBoxSize = value; }
        }
        /// <summary>
        /// Engine starts as "Gecko" and Media as "Print"; any string, null included, is accepted.
        /// </summary>
        public string Engine
        {
            get { return _Engine; }
            set { _Engine = value; }
        }
        public string Media
        {
            get { return _Media; }
            set { _Media = value; }
        }

        public string RectMoveX
        {

            get { return _RectMoveX; }
            set { _RectMoveX = value; }
        }
        public string RectMoveY
        {
            get { return _RectMoveY; }
            set { _RectMoveY = value; }
        }
        public string MagnifyScaleX
        {
            get { return _MagnifyScaleX; }
            set { _MagnifyScaleX = value; }
        }
        public string MagnifyScaleY
        {
            get { return _MagnifyScaleY; }
            set { _MagnifyScaleY = value; }
        }
        public string MagnifyAnchorX
        {
            get { return _MagnifyAnchorX; }
            set { _MagnifyAnchorX = value; }
        }
        public string MagnifyAnchorY
        {
            get { return _MagnifyAnchorY; }
            set { _MagnifyAnchorY = value; }
        }
        public double DotsPerInch
        {
            get { return _DotsPerInch; }
            set { _DotsPerInch = value; }
        }
        public string RotationAngle
        {
            get { return _RotationAngle; }
            set { _RotationAngle = value; }
        }
        public string RotationAnchorX
        {
            get { return _RotationAnchorX; }
            set { _RotationAnchorX = value; }
        }
        public string RotationAnchorY
        {
            get { return _RotationAnchorY; }
            set { _RotationAnchorY = value; }
        }
        public string TranslateX
        {
            get { return _TranslateX; }
            set { _TranslateX = value; }
        }
        public string TranslateY
        {
            get { return _TranslateY; }
            set { _TranslateY = value; }
        }

        public int ImageQuality
        {
            get { return _ImageQuality; }
            set { _ImageQuality = value; }
        }

        /// <summary>
        /// Parameter to use script for print PDF setting
        /// </summary>
        public bool UseScript { get; set; }

        /// <summary>
        /// Parameter to use metafile 
        /// </summary>
        public bool UseMetaFile { get; set; }

        #region Print params set to default
        /// <summary>
        /// The four link, cache and rounding flags all start true, so a caller has to set one false
        /// explicitly to turn it off.
        /// </summary>
        public bool AddLinks
        {
            get { return _AddLinks; }
            set { _AddLinks = value; }
        }
        public bool TargetLinks
        {
            get { return _TargetLinks; }
            set { _TargetLinks = value; }
        }
        public bool UseNoCache
        {
            get { return _UseNoCache; }
            set { _UseNoCache = value; }
        }
        public bool NoSnapRounding
        {
            get { return _NoSnapRounding; }
            set { _NoSnapRounding = value; }
        }

        /// <summary>
        ///  Paper width and Height Measure Type CM or Inches
        /// </summary>
        public int PaperSizeMeasure
        {
            get { return _PaperSizeMeasure; }
            set { _PaperSizeMeasure = value; }
        }
        public Duplex DocumentDuplexType
        {
            get { return _DocumentDuplexType; }
            set { _DocumentDuplexType = value; }
        }

        #endregion

        /// <summary>
        /// set/get for isAsyncPrint
        /// </summary>
        public bool? IsAsyncPrint { get; set; }
    }
}
