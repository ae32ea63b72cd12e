/*
 * Holds the settings and working state for drawing a coordinate table in AutoCAD: layer names,
 * header titles, colour numbers, number formats, marker shape, dimension and flags, plus the
 * current table's position, direction, row count, object id and lines. Every property setter
 * assigns only when the value actually differs and then raises PropertyChanged, so bound views
 * refresh once per real change. SaveState and LoadState persist the public read/write properties
 * to XML with XmlSerializer, skipping every [XmlIgnore] property. GetStateFilePath picks a state
 * file beside the drawing when the drawing exists on disk, and otherwise falls back to a file
 * beside the executing assembly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Brimeto.XYT
{
    /// <summary>
    /// [Serializable] applies to runtime binary serialization; the XML persistence below goes
    /// through XmlSerializer, which needs only the public parameterless constructor and the public
    /// read/write properties.
    /// </summary>
    [Serializable]
    public class TableInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Every setter in this class follows the same pattern: return early on an equal value,
        /// then store and notify. Doubles are compared exactly here, so 1.0 to 1.0000001 counts as
        /// a change and raises the event.
        /// </summary>
        public double TextHeight
        {
            get => _mTextHeight;
            set
            {
                if (_mTextHeight == value) return;
                _mTextHeight = value;
                OnPropertyChanged(nameof(TextHeight));
            }
        }

        /// <summary>
        /// Strings are compared ordinally, so changing "a" to "A" notifies, and null to "" also
        /// counts as a change.
        /// </summary>
        public string Prefix
        {
            get => _mPrefix;
            set
            {
                if (string.Equals(_mPrefix, value, StringComparison.Ordinal)) return;
                _mPrefix = value;
                OnPropertyChanged(nameof(Prefix));
            }
        }

        /// <summary>
        /// Read together with Prefix by NewLine when a line is created.
        /// </summary>
        public string Sufix
        {
            get => _mSufix;
            set
            {
                if (string.Equals(_mSufix, value, StringComparison.Ordinal)) return;
                _mSufix = value;
                OnPropertyChanged(nameof(Sufix));
            }
        }

        /// <summary>
        /// The default value uses .NET custom numeric format syntax. Under the invariant culture
        /// 1234.5 would render as "1,234.500", with at least one integer digit and exactly three
        /// decimals.
        /// </summary>
        public string Format
        {
            get => _mFormat;
            set
            {
                if (string.Equals(_mFormat, value, StringComparison.Ordinal)) return;
                _mFormat = value;
                OnPropertyChanged(nameof(Format));
            }
        }

        public string InputFormat
        {
            get => _mInputFormat;
            set
            {
                if (string.Equals(_mInputFormat, value, StringComparison.Ordinal)) return;
                _mInputFormat = value;
                OnPropertyChanged(nameof(InputFormat));
            }
        }

        public bool Inverted
        {
            get => _mInverted;
            set
            {
                if (_mInverted == value) return;
                _mInverted = value;
                OnPropertyChanged(nameof(Inverted));
            }
        }

        /// <summary>
        /// The layer-name properties keep their field defaults until a saved state file supplies
        /// other names.
        /// </summary>
        public string TableLayer
        {
            get => _mTableLayer;
            set
            {
                if (string.Equals(_mTableLayer, value, StringComparison.Ordinal)) return;
                _mTableLayer = value;
                OnPropertyChanged(nameof(TableLayer));
            }
        }

        public string ContainerLayer
        {
            get => _mContainerLayer;
            set
            {
                if (string.Equals(_mContainerLayer, value, StringComparison.Ordinal)) return;
                _mContainerLayer = value;
                OnPropertyChanged(nameof(ContainerLayer));
            }
        }

        public string BackgroundLayer
        {
            get => _mBackgroundLayer;
            set
            {
                if (string.Equals(_mBackgroundLayer, value, StringComparison.Ordinal)) return;
                _mBackgroundLayer = value;
                OnPropertyChanged(nameof(BackgroundLayer));
            }
        }

        public string TextsLayer
        {
            get => _mTextsLayer;
            set
            {
                if (string.Equals(_mTextsLayer, value, StringComparison.Ordinal)) return;
                _mTextsLayer = value;
                OnPropertyChanged(nameof(TextsLayer));
            }
        }

        public string LinesLayer
        {
            get => _mLinesLayer;
            set
            {
                if (string.Equals(_mLinesLayer, value, StringComparison.Ordinal)) return;
                _mLinesLayer = value;
                OnPropertyChanged(nameof(LinesLayer));
            }
        }

        public string PointsLayer
        {
            get => _mPointsLayer;
            set
            {
                if (string.Equals(_mPointsLayer, value, StringComparison.Ordinal)) return;
                _mPointsLayer = value;
                OnPropertyChanged(nameof(PointsLayer));
            }
        }

        /// <summary>
        /// Header texts are persisted, so edited titles survive through SaveState and LoadState.
        /// </summary>
        public string TitlePoints
        {
            get => _mTitlePoints;
            set
            {
                if (string.Equals(_mTitlePoints, value, StringComparison.Ordinal)) return;
                _mTitlePoints = value;
                OnPropertyChanged(nameof(TitlePoints));
            }
        }

        public string TitleCoordinates
        {
            get => _mTitleCoordinates;
            set
            {
                if (string.Equals(_mTitleCoordinates, value, StringComparison.Ordinal)) return;
                _mTitleCoordinates = value;
                OnPropertyChanged(nameof(TitleCoordinates));
            }
        }

        public string TitleX
        {
            get => _mTitleX;
            set
            {
                if (string.Equals(_mTitleX, value, StringComparison.Ordinal)) return;
                _mTitleX = value;
                OnPropertyChanged(nameof(TitleX));
            }
        }

        public string TitleY
        {
            get => _mTitleY;
            set
            {
                if (string.Equals(_mTitleY, value, StringComparison.Ordinal)) return;
                _mTitleY = value;
                OnPropertyChanged(nameof(TitleY));
            }
        }

        public string TitleZ
        {
            get => _mTitleZ;
            set
            {
                if (string.Equals(_mTitleZ, value, StringComparison.Ordinal)) return;
                _mTitleZ = value;
                OnPropertyChanged(nameof(TitleZ));
            }
        }

        public string TitleColumnType
        {
            get => _mTitleColumnType;
            set
            {
                if (string.Equals(_mTitleColumnType, value, StringComparison.Ordinal)) return;
                _mTitleColumnType = value;
                OnPropertyChanged(nameof(TitleColumnType));
            }
        }

        /// <summary>
        /// Enum values are compared with ==, so reassigning the same member raises nothing.
        /// </summary>
        public Shapes Shape
        {
            get => _mShape;
            set
            {
                if (_mShape == value) return;
                _mShape = value;
                OnPropertyChanged(nameof(Shape));
            }
        }

        public Dimension Dimension
        {
            get => _mDimension;
            set
            {
                if (_mDimension == value) return;
                _mDimension = value;
                OnPropertyChanged(nameof(Dimension));
            }
        }

        public bool AvoidOverlaping
        {
            get => _mAvoidOverlaping;
            set
            {
                if (_mAvoidOverlaping == value) return;
                _mAvoidOverlaping = value;
                OnPropertyChanged(nameof(AvoidOverlaping));
            }
        }

        public bool ShowColumnType
        {
            get => _mShowColumnType;
            set
            {
                if (_mShowColumnType == value) return;
                _mShowColumnType = value;
                OnPropertyChanged(nameof(ShowColumnType));
            }
        }

        public bool ShowDots
        {
            get => _mShowDots;
            set
            {
                if (_mShowDots == value) return;
                _mShowDots = value;
                OnPropertyChanged(nameof(ShowDots));
            }
        }

        public bool ShowBackground
        {
            get => _mShowBackground;
            set
            {
                if (_mShowBackground == value) return;
                _mShowBackground = value;
                OnPropertyChanged(nameof(ShowBackground));
            }
        }

        /// <summary>
        /// Colours are stored as plain short numbers and compared by value. Each colour property
        /// carries its own default in the fields below.
        /// </summary>
        public short TextColor
        {
            get => _mTextColor;
            set
            {
                if (_mTextColor == value) return;
                _mTextColor = value;
                OnPropertyChanged(nameof(TextColor));
            }
        }

        public short LineColor
        {
            get => _mLineColor;
            set
            {
                if (_mLineColor == value) return;
                _mLineColor = value;
                OnPropertyChanged(nameof(LineColor));
            }
        }

        public short ContainerColor
        {
            get => _mContainerColor;
            set
            {
                if (_mContainerColor == value) return;
                _mContainerColor = value;
                OnPropertyChanged(nameof(ContainerColor));
            }
        }

        public short BackgroundColor
        {
            get => _mBackgroundColor;
            set
            {
                if (_mBackgroundColor == value) return;
                _mBackgroundColor = value;
                OnPropertyChanged(nameof(BackgroundColor));
            }
        }

        public short InteriorTableColor
        {
            get => _mInteriorTableColor;
            set
            {
                if (_mInteriorTableColor == value) return;
                _mInteriorTableColor = value;
                OnPropertyChanged(nameof(InteriorTableColor));
            }
        }

        public short ExteriorTableColor
        {
            get => _mExteriorTableColor;
            set
            {
                if (_mExteriorTableColor == value) return;
                _mExteriorTableColor = value;
                OnPropertyChanged(nameof(ExteriorTableColor));
            }
        }

        public short TableTextcolor
        {
            get => _mTableTextColor;
            set
            {
                if (_mTableTextColor == value) return;
                _mTableTextColor = value;
                OnPropertyChanged(nameof(TableTextcolor));
            }
        }

        public short TitleTextColor
        {
            get => _mTitleTextColor;
            set
            {
                if (_mTitleTextColor == value) return;
                _mTitleTextColor = value;
                OnPropertyChanged(nameof(TitleTextColor));
            }
        }

        /// <summary>
        /// Everything from here down to DeletedNumbers is [XmlIgnore], so it is never written.
        /// After LoadState it holds the field defaults: rotation 0, Y-axis direction, origin
        /// position, zero rows, a default ObjectId and empty lists.
        /// </summary>
        [XmlIgnore]
        public double Rotation
        {
            get => _mRotation;
            set
            {
                if (_mRotation == value) return;
                _mRotation = value;
                OnPropertyChanged(nameof(Rotation));
            }
        }

        [XmlIgnore]
        public Vector3d Direction
        {
            get => _mDirection;
            set
            {
                if (_mDirection == value) return;
                _mDirection = value;
                OnPropertyChanged(nameof(Direction));
            }
        }

        [XmlIgnore]
        public Point3d Position
        {
            get => _mPosition;
            set
            {
                if (_mPosition == value) return;
                _mPosition = value;
                OnPropertyChanged(nameof(Position));
            }
        }

        [XmlIgnore]
        public int NumRows
        {
            get => _mNumRows;
            set
            {
                if (_mNumRows == value) return;
                _mNumRows = value;
                OnPropertyChanged(nameof(NumRows));
            }
        }

        /// <summary>
        /// Excluded from XML, so a loaded state never refers to a table object from an earlier
        /// session.
        /// </summary>
        [XmlIgnore]
        public ObjectId TableId
        {
            get => _mTableId;
            set
            {
                if (_mTableId == value) return;
                _mTableId = value;
                OnPropertyChanged(nameof(TableId));
            }
        }

        /// <summary>
        /// Equals on a List compares references. Assigning a different list with identical contents
        /// still notifies, while adding or removing items in place raises nothing.
        /// </summary>
        [XmlIgnore]
        public List<LineInfo> Lines
        {
            get => _mLines;
            set
            {
                if (Equals(_mLines, value)) return;
                _mLines = value;
                OnPropertyChanged(nameof(Lines));
            }
        }

        /// <summary>
        /// Same reference-equality rule as Lines: changes made inside the list raise no
        /// PropertyChanged.
        /// </summary>
        [XmlIgnore]
        public List<int> DeletedNumbers
        {
            get => _mDeletedNumbers;
            set
            {
                if (Equals(_mDeletedNumbers, value)) return;
                _mDeletedNumbers = value;
                OnPropertyChanged(nameof(DeletedNumbers));
            }
        }

        /// <summary>
        /// Passes the Prefix and Sufix values current at call time. Changing them later has no
        /// effect on a LineInfo that has already been created.
        /// </summary>
        public LineInfo NewLine()
        {
            return new LineInfo(Prefix, Sufix);
        }

        /// <summary>
        /// Resets the table link and empties Lines in place. Because the list reference stays the
        /// same, no Lines notification is raised. NumRows, Position and DeletedNumbers are left
        /// unchanged. This throws if Lines has been set to null.
        /// </summary>
        public void Clear()
        {
            TableId = ObjectId.Null;
            Lines.Clear();
        }

        /// <summary>
        /// Passing creating=true makes the path beside a saved drawing win even before the state
        /// file exists. An existing file is overwritten.
        /// </summary>
        public void SaveState(string docPath)
        {
            // A null encoding makes XmlTextWriter write UTF-8. I/O errors, such as a read-only
            // folder, are not caught and propagate to the caller.
            XmlTextWriter xmlTextWriter = new XmlTextWriter(GetStateFilePath(docPath, true), null);
            using (xmlTextWriter)
            {
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(TableInfo));
                xmlSerializer.Serialize(xmlTextWriter, this);
                xmlTextWriter.Close();
            }
        }

        /// <summary>
        /// Returns a default-initialised instance when no state file is found. The path is resolved
        /// once for the existence check and again for opening, with the same rules both times.
        /// </summary>
        public static TableInfo LoadState(string docPath)
        {
            // Replaced by the deserialized instance when a file is read. Properties absent from
            // the XML keep the defaults that field initializers give the new object.
            TableInfo tableInfo = new TableInfo();
            if (File.Exists(GetStateFilePath(docPath)))
            {
                using (XmlTextReader xtr = new XmlTextReader(GetStateFilePath(docPath)))
                {
                    // Prohibiting DTDs makes a file containing a DOCTYPE fail with an XmlException
                    // instead of being processed. Malformed content makes Deserialize throw, and
                    // that exception is not caught here.
                    xtr.DtdProcessing = DtdProcessing.Prohibit;
                    XmlSerializer xmlSerializer = new XmlSerializer(typeof(TableInfo));
                    tableInfo = (TableInfo)xmlSerializer.Deserialize(xtr);
                    xtr.Close();
                }
            }
            return tableInfo;
        }

        /// <summary>
        /// For example, an existing drawing at folder\site.dwg maps to folder\XYT.state.xml. When
        /// reading, that path is used only if it already exists; otherwise the assembly-folder
        /// default is returned. An unsaved drawing, with an empty path or a file not on disk,
        /// always gets the default.
        /// </summary>
        private static string GetStateFilePath(string docPath, bool creating = false)
        {
            if (!string.IsNullOrWhiteSpace(docPath) && File.Exists(docPath))
            {
                string fileName = Path.Combine(Path.GetDirectoryName(docPath), "XYT.state.xml");
                if (creating || File.Exists(fileName))
                {
                    return fileName;
                }
            }
            return GetDefaultStateFilePath();
        }

        private static string GetDefaultStateFilePath()
        {
            // CodeBase is a file URI, which is why UriBuilder is needed to extract its path part.
            string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            UriBuilder uri = new UriBuilder(codeBase);
            // Unescaping turns URI escapes such as %20 back into spaces, so folders with spaces in
            // their names resolve correctly.
            string path = Uri.UnescapeDataString(uri.Path);
            // Joined with a literal backslash rather than Path.Combine, giving the assembly's
            // folder followed by \FormState.xml.
            return Path.GetDirectoryName(path) + "\\" + StateFileName;
        }

        private const string StateFileName = "FormState.xml";

        /// <summary>
        /// The field: target puts NonSerialized on the compiler-generated backing field of the
        /// event, so binary serialization does not try to include subscribers. XmlSerializer does
        /// not write events at all.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// These initializers are the values used when no state file exists. They also fill any
        /// element missing from an older state file, because XmlSerializer constructs the object
        /// first and only then sets the properties it finds.
        /// </summary>
        private double _mTextHeight = 1.0;
        private string _mPrefix = "";
        private string _mSufix = "";
        private string _mFormat = "###,###,##0.000";
        private string _mInputFormat = "###,###,##0.000";
        private bool _mInverted;
        private string _mTableLayer = "TablaCoordenadas - Tables";
        private string _mContainerLayer = "TablaCoordenadas - Contourns";
        private string _mBackgroundLayer = "TablaCoordenadas - Background";
        private string _mTextsLayer = "TablaCoordenadas - Texts";
        private string _mLinesLayer = "TablaCoordenadas - Lines";
        private string _mPointsLayer = "TablaCoordenadas - Points";
        private string _mTitlePoints = "POINTS";
        private string _mTitleCoordinates = "COORDINATES";
        private string _mTitleX = "X";
        private string _mTitleY = "Y";
        private string _mTitleZ = "Z";
        private string _mTitleColumnType = "TYPE";
        private Shapes _mShape = Shapes.Circle;
        private Dimension _mDimension = Dimension.D2;
        private bool _mAvoidOverlaping = false;
        private bool _mShowColumnType = false;
        private bool _mShowDots = true;
        private bool _mShowBackground = true;
        private short _mTextColor = 7;
        private short _mLineColor = 1;
        private short _mContainerColor = 3;
        private short _mBackgroundColor = 256;
        private short _mInteriorTableColor = 1;
        private short _mExteriorTableColor = 2;
        private short _mTableTextColor = 7;
        private short _mTitleTextColor = 3;
        private double _mRotation;
        /// <summary>
        /// The default direction is the Y axis and the default position is the origin. Neither is
        /// persisted, so every load starts from these values.
        /// </summary>
        private Vector3d _mDirection = Vector3d.YAxis;
        private Point3d _mPosition = Point3d.Origin;
        private int _mNumRows;
        private ObjectId _mTableId;
        private List<LineInfo> _mLines = new List<LineInfo>();
        private List<int> _mDeletedNumbers = new List<int>();

        /// <summary>
        /// The null-conditional invoke makes notification a no-op when there are no subscribers.
        /// Being virtual lets a subclass observe every change that passes the setters' equality
        /// checks.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
