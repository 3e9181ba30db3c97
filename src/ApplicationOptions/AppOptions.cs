/*
 * Holds the application's drawing and window settings in five Hashtable catalogs keyed by
 * descriptive strings. The pens catalog holds one Pen and six Fonts; the others hold boxed Colors,
 * SolidBrushes, int dimensions, and bool or int options. Typed properties cast catalog entries on
 * read and write them back, and several of them clamp the value first. The parameterless
 * constructor fills every catalog with defaults. GetObjectData and the deserialization constructor
 * write and read the same fixed set of keys, and Clone gives the copy its own pens and brushes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.Serialization;

namespace PRIVARA
{
    /// <summary>
    /// Implements ISerializable, so serialization goes through GetObjectData and the
    /// (SerializationInfo, StreamingContext) constructor instead of copying fields. As a result,
    /// the two break images are never written.
    /// </summary>
    [Serializable]
    /// <summary>
    /// keep application options: pens (usually operators), colors, and brushes (boxes)
    /// </summary>
    public class AppOptions : ISerializable
    {   
        // Const for default drawing options; some of them used by form application options
        // All instance variables are logically organized in hashtables (catalogs)

        // pens
        public Hashtable pens = null;
        // colors
        public Hashtable colors = null;
        // brushes
        public Hashtable brushes = null;
        // dimensions
        public Hashtable dimensions = null;
        // options
        public Hashtable options = null;

        // all components: pens, colors, brushes and dimensions can be accessed using hashtables

        // ======= Access to some encapsulated pens
        public Font QueryTextFont { get { return (Font)pens["Query text font"]; } set { pens["Query text font"] = value; } }
        /// <summary>
        /// Fonts are kept in the pens catalog and cast to Font on read. Replacing one here changes
        /// what FontSerialize later writes: name, size and style.
        /// </summary>
        public Font QuerySymbolFont { get { return (Font)pens["Query spec chars font"]; } set { pens["Query spec chars font"] = value; } }
        public Font TreeTextFont { get { return (Font)pens["Data node info font"]; } set { pens["Data node info font"] = value; } }
        public Font TreeSymbolFont { get { return (Font)pens["Symbol font"]; } set { pens["Symbol font"] = value; } }

        // ======= Some encapsulated dimensions
        public int NodeMinHeight
        {
            // The catalog stores half heights and the getter doubles them, so the default of 13
            // reads as 26.
            get { return ((int)dimensions["Node min halfheight"] * 2); }
            set
            {
                // Clamps the value to the range from 26 up to NodeMaxHeight, and the lower bound
                // is applied last. Halving drops odd values by one: setting 31 stores 15, which
                // reads back as 30. With the defaults, max is also 26, so any value set here ends
                // up as 26 until the max is raised.
                if (value > NodeMaxHeight) { value = NodeMaxHeight; }
                if (value < 26) { value = 26; }
                dimensions["Node min halfheight"] = value / 2;
            }
        }
        public int NodeMaxHeight
        {
            get { return ((int)dimensions["Node max halfheight"] * 2); }
            set
            {
                // Clamps to NodeMinHeight..100, with the minimum checked last so it wins. Setting
                // 100 stores 50; setting 10 with a minimum of 26 stores 13.
                if (value > 100) { value = 100; }
                if (value < NodeMinHeight) { value = NodeMinHeight; }
                dimensions["Node max halfheight"] = value / 2;
            }
        }
        public int NodeMinWidth
        {
            get { return ((int)dimensions["Node min halfwidth"] * 2); }
            set { 
                // Same scheme for width, between 34 and NodeMaxWidth (200 by default). Setting 33
                // becomes 34 and stores 17; setting 51 stores 25 and reads back as 50.
                if (value > NodeMaxWidth) { value = NodeMaxWidth; }
                if (value < 34) { value = 34; }
                dimensions["Node min halfwidth"] = value / 2;
            }
        }
        public int NodeMaxWidth
        {
            get { return ((int)dimensions["Node max halfwidth"] * 2); }
            set
            {
                // Upper bound is 400, lower bound NodeMinWidth. Setting 401 stores 200.
                if (value > 400) { value = 400; }
                if (value < NodeMinWidth) { value = NodeMinWidth; }
                dimensions["Node max halfwidth"] = value / 2;
            }
        }
        public Size FormSize { 
            // The size is assembled from two separate dimension entries. The setter writes both
            // entries without any clamping.
            get { return new Size((int)dimensions["FormWidth"], (int)dimensions["FormHeight"]); }
            set { 
                dimensions["FormWidth"] = value.Width;
                dimensions["FormHeight"] = value.Height;
            }
        }


        public Color NodeConnectionColor
        {
            // This color lives inside the Pen, and the setter changes that Pen in place. Anyone
            // holding the same Pen object sees the change; a Clone holds its own Pen.
            get { return ((Pen)pens["Node connection"]).Color; }
            set { ((Pen)pens["Node connection"]).Color = value; }
        }
        public Color TreeBackgroundColor
        {
            // Colors are stored as boxed values, so the setter replaces the entry rather than
            // changing a shared object.
            get { return (Color)colors["Tree background"]; }
            set { colors["Tree background"] = value; }
        }
        public Color QuerySpecChaesColor
        {
            get { return (Color)colors["Query spec chars color"]; }
            set { colors["Query spec chars color"] = value; }
        }
        public Color OperNodeBackColor
        {
            // Brush colors are changed in place on the stored SolidBrush, the same way as the
            // connection pen.
            get { return ((SolidBrush)brushes["ONode back"]).Color; }
            set { ((SolidBrush)brushes["ONode back"]).Color = value; }
        }
        public Color DataNodeBackColor
        {
            get { return ((SolidBrush)brushes["DNode back"]).Color; }
            set { ((SolidBrush)brushes["DNode back"]).Color = value; }
        }
        public Color OperNodeSelColor
        {
            get { return ((SolidBrush)brushes["ONode back selected"]).Color; }
            set { ((SolidBrush)brushes["ONode back selected"]).Color = value; }
        }
        public Color DataNodeSelColor
        {
            get { return ((SolidBrush)brushes["DNode back selected"]).Color; }
            set { ((SolidBrush)brushes["DNode back selected"]).Color = value; }
        }
        public Color MathNodeSelColor
        {
            get { return ((SolidBrush)brushes["Math oper back selected"]).Color; }
            set { ((SolidBrush)brushes["Math oper back selected"]).Color = value; }
        }
        public Color MathNodeBackColor
        {
            get { return ((SolidBrush)brushes["Math oper back"]).Color; }
            set { ((SolidBrush)brushes["Math oper back"]).Color = value; }
        }
        public Color PredicateNodeBackColor
        {
            get { return ((SolidBrush)brushes["Predicate oper back"]).Color; }
            set { ((SolidBrush)brushes["Predicate oper back"]).Color = value; }
        }
        public Color PredicateNodeSelColor
        {
            get { return ((SolidBrush)brushes["Predicate oper back selected"]).Color; }
            set { ((SolidBrush)brushes["Predicate oper back selected"]).Color = value; }
        }
        /// <summary>
        /// The option is unboxed with a cast, so the entry must hold a bool. Both constructors
        /// store one for each of these keys.
        /// </summary>
        public bool Antialiasing { get { return (bool)options["Antialiasing"]; } set { options["Antialiasing"] = value; } }
        public bool QueryStrOnImg { get { return (bool)options["ViewQueryStringOnImage"]; } set { options["ViewQueryStringOnImage"] = value; } }
        

        public bool QueryStrLocOnImg { get { return (bool)options["QueryStringLocOnImage"]; } set { options["QueryStringLocOnImage"] = value; } }
        public bool Maximized { get { return (bool)options["FormMaximized"]; } set { options["FormMaximized"] = value; } }

        /// <summary>
        /// The break images sit outside the catalogs and are not serialized, so a deserialized
        /// instance has them as null until they are set. Clone copies the references.
        /// </summary>
        private Image img_break_on = null;
        private Image img_break_off = null;

        public Image InactiveBreak { get { return img_break_off; } set { img_break_off = value; } }
        public Image ActiveBreak { get { return img_break_on; } set { img_break_on = value; } }
        /// <summary>
        /// Pause between debug steps, in milliseconds.
        /// </summary>
        public int DebugStepPause
        {
            get { return (int)options["DebugStepMiliSecs"]; }
            set
            {
                // Clamps to 0..2500: -5 becomes 0 and 3000 becomes 2500. A value read by the
                // deserialization constructor goes straight into the catalog without this clamp.
                if (value < 0) { options["DebugStepMiliSecs"] = 0; }
                else if (value > 2500) { options["DebugStepMiliSecs"] = 2500; }
                else { options["DebugStepMiliSecs"] = value; }
            }
        }

        public int VerticalDistance { 
            get { return (int)dimensions["Vertical dist"]; }
            // Clamped to 10..50; the default of 10 sits at the lower bound.
            set { if (value > 50) { value = 50; } else if (value < 10) { value = 10; } dimensions["Vertical dist"] = value; } 
        }
        public int HorizontalDistance
        {
            get { return (int)dimensions["Horizontal dist"]; }
            // Clamped to 8..50; the default of 8 sits at the lower bound.
            set { if (value > 50) { value = 50; } else if (value < 8) { value = 8; } dimensions["Horizontal dist"] = value; }
        }


        // Return the list with color names and their full description
        public List<string> Colors()
        {
            // Returns fixed labels. Some of them are not catalog keys, for example "Operation Node
            // back" against the brush key "ONode back", so they cannot be used directly for
            // lookup.
            List<string> ret = new List<string>();
            ret.Add("Node connection");
            ret.Add("Tree background");
            ret.Add("Operation Node back");
            ret.Add("Data Node back");
            ret.Add("Operation Node back selected");
            ret.Add("Data Node back selected");

            return ret;
        }


        // simple initialization
        public AppOptions()
        {
            // Every key added here must also appear in GetObjectData and in the deserialization
            // constructor, or saving or loading fails on that key.
            pens = new Hashtable();

            pens["Node connection"] = new Pen(Color.Black);
            pens["Symbol font"] = new Font("Symbol", 11, FontStyle.Regular);
            pens["Small font"] = new Font("Tahoma", 10, FontStyle.Bold);
            pens["Big font"] = new Font("Arial", 14, FontStyle.Regular);
            pens["Data node info font"] = new Font("Arial Narrow", 7, FontStyle.Regular);
            // This overload takes a GraphicsUnit and keeps the Regular style.
            pens["Query text font"] = new Font("Courier new", 9, GraphicsUnit.Point);
            pens["Query spec chars font"] = new Font("Symbol", 13, FontStyle.Bold, GraphicsUnit.Point);
            

            colors = new Hashtable();
            colors["Tree background"] = Color.Gainsboro;
            colors["Query spec chars color"] = Color.Blue;

            brushes = new Hashtable();

            brushes["ONode back"] = new SolidBrush(Color.LightSteelBlue);
            brushes["DNode back"] = new SolidBrush(Color.DarkGray);
            brushes["ONode back selected"] = new SolidBrush(Color.SteelBlue);
            brushes["DNode back selected"] = new SolidBrush(Color.Gray);
            brushes["Black"] = new SolidBrush(Color.Black);

            brushes["Math oper back"] = new SolidBrush(Color.PaleGreen);
            brushes["Math oper back selected"] = new SolidBrush(Color.Green);
            brushes["Predicate oper back"] = new SolidBrush(Color.LightSeaGreen);
            brushes["Predicate oper back selected"] = new SolidBrush(Color.SeaGreen);


            // Node sizes are stored as halves. Min and max half height are both 13, so nodes start
            // fixed at 26 high. "Node size step", "X offset", "Y offset" and "Hit tolerance" have
            // no typed property in this class and are reached only through the hashtable.
            dimensions = new Hashtable();
            dimensions["Node min halfheight"] = 13;
            dimensions["Node min halfwidth"] = 17;
            dimensions["Node max halfheight"] = 13;
            dimensions["Node max halfwidth"] = 100;
            dimensions["Node size step"] = 10;
            dimensions["Vertical dist"] = 10;
            dimensions["Horizontal dist"] = 8;
            dimensions["X offset"] = 10;
            dimensions["Y offset"] = 10;
            dimensions["Hit tolerance"] = 0;
            dimensions["FormHeight"] = 740;
            dimensions["FormWidth"] = 940;
            
            // DebugStepMiliSecs starts at 5, inside the 0..2500 range its property enforces.
            options = new Hashtable();
            options["Antialiasing"] = true;
            options["FormMaximized"] = false;
            options["DebugStepMiliSecs"] = 5;
            options["ViewQueryStringOnImage"] = true;
            options["QueryStringLocOnImage"] = false;
            
        }
        // Readers and writers for ISerializable

        // Pens, colors and brushes: color is serialized, others are instatiated with a color
        private void PenSerialize(SerializationInfo info, string name) { info.AddValue(name, ((Pen)pens[name]).Color.ToArgb()); }
        /// <summary>
        /// Only the ARGB value is stored, so the rebuilt Pen gets the Pen(Color) defaults for
        /// everything else, such as a width of 1.
        /// </summary>
        private void PenDeserialize(SerializationInfo info, string name) { pens[name] = new Pen(Color.FromArgb((int)info.GetValue(name, typeof(int)))); }
        /// <summary>
        /// A brush is reduced to its color's ARGB int, and deserializing rebuilds a SolidBrush from
        /// it.
        /// </summary>
        private void BrushSerialize(SerializationInfo info, string name) { info.AddValue(name, ((SolidBrush)brushes[name]).Color.ToArgb()); }
        private void BrushDeserialize(SerializationInfo info, string name)
        {
            brushes[name] = new SolidBrush(Color.FromArgb((int)info.GetValue(name, typeof(int))));
        }
        private void ColorSerialize(SerializationInfo info, string name) { info.AddValue(name, ((Color)colors[name]).ToArgb()); }
        private void ColorDeserialize(SerializationInfo info, string name)
        {
            colors[name] = Color.FromArgb((int)info.GetValue(name, typeof(int)));
        }

        // Fonts: must store all properties separately and again on deserialize make a new font
        private void FontSerialize(SerializationInfo info, string name) {
            // Writes three entries per font under the font key plus a suffix: name, size as a
            // float, and a style code.
            info.AddValue(name + "FontName", ((Font)pens[name]).Name);
            info.AddValue(name + "FontSize", ((Font)pens[name]).Size);
            // Single styles map to codes 0–4 (Regular is 2). Any combination is stored as the
            // negated flag value, so Bold|Italic (flags 1+2) becomes -3, which cannot collide with
            // 0–4.
            switch (((Font)pens[name]).Style)
            {
                case FontStyle.Bold: info.AddValue(name + "FontStyle", 0); break;
                case FontStyle.Italic: info.AddValue(name + "FontStyle", 1); break;
                case FontStyle.Regular: info.AddValue(name + "FontStyle", 2); break;
                case FontStyle.Strikeout: info.AddValue(name + "FontStyle", 3); break;
                case FontStyle.Underline: info.AddValue(name + "FontStyle", 4); break;
                default: info.AddValue(name + "FontStyle", -(int)((Font)pens[name]).Style); break;
            }           
        }
        private void FontDeserialize(SerializationInfo info, string name) {
            FontStyle style = FontStyle.Regular;
            // Mirrors the encoding in FontSerialize. A code of -3 falls to the default branch, and
            // negating it gives 3, which is Bold|Italic again.
            switch (info.GetInt32(name + "FontStyle"))
            {
                case 0: style = FontStyle.Bold; break;
                case 1: style = FontStyle.Italic; break;
                case 2: style = FontStyle.Regular; break;
                case 3: style = FontStyle.Strikeout; break;
                case 4: style = FontStyle.Underline; break;
                default: style = (FontStyle)(-info.GetInt32(name + "FontStyle")); break;
            }
            // The GraphicsUnit is not stored, so the rebuilt font uses this constructor's default
            // unit.
            pens[name] = new Font(info.GetString(name + "FontName"), (float)info.GetValue(name + "FontSize", typeof(float)), style);
        }

        // Deserialize and serialize dimensions
        private void DimSerialize(SerializationInfo info, string  name) { info.AddValue(name, (int)dimensions[name]); }
        /// <summary>
        /// Dimensions are stored and read back as plain ints under their own catalog keys.
        /// </summary>
        private void DimDeserialize(SerializationInfo info, string name) { dimensions[name] = info.GetInt32(name); }

        // Deserialization constructor
        public AppOptions(SerializationInfo info, StreamingContext ctxt)
        {
            // Starts with empty catalogs and reads every key by name. SerializationInfo throws
            // when a name is missing, so the stream must contain every key that GetObjectData
            // writes.
            pens = new Hashtable();
            colors = new Hashtable();
            brushes = new Hashtable();
            dimensions = new Hashtable();
            options = new Hashtable();
            PenDeserialize(info, "Node connection"); 
            FontDeserialize(info, "Symbol font");
            FontDeserialize(info, "Small font");
            FontDeserialize(info, "Big font");
            FontDeserialize(info, "Data node info font");
            FontDeserialize(info, "Query text font");
            FontDeserialize(info, "Query spec chars font");

            ColorDeserialize(info, "Tree background");
            ColorDeserialize(info, "Query spec chars color");

            BrushDeserialize(info, "ONode back");
            BrushDeserialize(info, "DNode back");
            BrushDeserialize(info, "ONode back selected");
            BrushDeserialize(info, "DNode back selected");
            BrushDeserialize(info, "Black");
            BrushDeserialize(info, "Math oper back");
            BrushDeserialize(info, "Math oper back selected");
            BrushDeserialize(info, "Predicate oper back");
            BrushDeserialize(info, "Predicate oper back selected");
            DimDeserialize(info, "Node min halfheight");
            DimDeserialize(info, "Node min halfwidth");
            DimDeserialize(info, "Node max halfheight");
            DimDeserialize(info, "Node max halfwidth");
            DimDeserialize(info, "Node size step");
            DimDeserialize(info, "Vertical dist");
            DimDeserialize(info, "Horizontal dist");
            DimDeserialize(info, "X offset");
            DimDeserialize(info, "Y offset");
            DimDeserialize(info, "Hit tolerance");
            DimDeserialize(info, "FormHeight");
            DimDeserialize(info, "FormWidth");
            // Options are read straight into the catalog. Because lookups are by name, their order
            // need not match the order in which they were written.
            options["Antialiasing"] = info.GetBoolean("Antialiasing");
            options["FormMaximized"] = info.GetBoolean("FormMaximized");
            options["DebugStepMiliSecs"] = info.GetInt32("DebugStepMiliSecs");
            options["ViewQueryStringOnImage"] = info.GetBoolean("ViewQueryStringOnImage");
            options["QueryStringLocOnImage"] = info.GetBoolean("QueryStringLocOnImage");


        }

        //Serialization function
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {

            //Store the file contents in the ISerializable object
            PenSerialize(info, "Node connection");
            // Entries are keyed by name, so the write order does not matter, but the set of keys
            // must match the deserialization constructor exactly.
            FontSerialize(info, "Symbol font");
            FontSerialize(info, "Small font");
            FontSerialize(info, "Big font");
            FontSerialize(info, "Data node info font");
            FontSerialize(info, "Query text font");
            FontSerialize(info, "Query spec chars font");

            ColorSerialize(info, "Tree background");
            ColorSerialize(info, "Query spec chars color");

            BrushSerialize(info, "ONode back");
            BrushSerialize(info, "DNode back");
            BrushSerialize(info, "ONode back selected");
            BrushSerialize(info, "DNode back selected");
            BrushSerialize(info, "Black");
            BrushSerialize(info, "Math oper back");
            BrushSerialize(info, "Math oper back selected");
            BrushSerialize(info, "Predicate oper back");
            BrushSerialize(info, "Predicate oper back selected");
            DimSerialize(info, "Node min halfheight");
            DimSerialize(info, "Node min halfwidth");
            DimSerialize(info, "Node max halfheight");
            DimSerialize(info, "Node max halfwidth");
            DimSerialize(info, "Node size step");
            DimSerialize(info, "Vertical dist");
            DimSerialize(info, "Horizontal dist");
            DimSerialize(info, "X offset");
            DimSerialize(info, "Y offset");
            DimSerialize(info, "Hit tolerance");
            DimSerialize(info, "FormHeight");
            DimSerialize(info, "FormWidth");
            // These are written in a different order from the one the constructor reads them in,
            // which works because lookups are by name.
            info.AddValue("Antialiasing", (bool)options["Antialiasing"]);
            info.AddValue("FormMaximized", (bool)options["FormMaximized"]);
            info.AddValue("DebugStepMiliSecs", (int)options["DebugStepMiliSecs"]);
            info.AddValue("QueryStringLocOnImage", (bool)options["QueryStringLocOnImage"]);
            info.AddValue("ViewQueryStringOnImage", (bool)options["ViewQueryStringOnImage"]);
        }

        // return copy of this object
        public AppOptions Clone()
        {
            // shallow copy creates same image references which is ok; not the same as copy fields of this object
            AppOptions ret = new AppOptions();
            // Starts from a default-constructed instance so that every field exists, then replaces
            // its catalogs. The break images are shared by reference between the two objects.
            ret.img_break_off = this.img_break_off;
            ret.img_break_on = this.img_break_on;


            // Pens, fonts and brushes get their own copies because their setters change objects in
            // place. Colors, dimensions and options only need Hashtable.Clone, because their
            // values are boxed value types that the setters replace.
            ret.pens = CloneValues(this.pens);
            ret.colors = (Hashtable)this.colors.Clone();
            ret.brushes = CloneValues(this.brushes);
            ret.dimensions = (Hashtable)this.dimensions.Clone();
            ret.options = (Hashtable)this.options.Clone();
            return ret;
        }

        // copy a catalog with its own copies of cloneable drawing objects
        private static Hashtable CloneValues(Hashtable source)
        {
            // Keeps every key of the source and copies each value individually.
            Hashtable ret = new Hashtable();
            foreach (DictionaryEntry e in source)
            {
                // Values that are not ICloneable are shared with the source rather than copied.
                ICloneable c = e.Value as ICloneable;
                ret[e.Key] = (c != null) ? c.Clone() : e.Value;
            }
            return ret;
        }
    }
}
