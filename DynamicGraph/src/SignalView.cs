using System;
using System.Drawing;
using System.Collections.Generic;

namespace DynamicGraph
{
	/// <summary>
	/// Base class for SignalViews that paints a displayable signal on the object
	/// canvas, which can then be pasted into a control rectangle give the coordinate
	/// system and mouse events in through the SetMousePosition interface function.
	/// </summary>
	public abstract class SignalView
	{
		// Public access to important members of the class
		// Not really public, but the GUI mouse event will have to access
		// these, this is just to break them up nicely.
		public string XLabel
		{
			get { return xLabel; }
			set { xLabel = value; }
		}
		protected string xLabel = "x Axis";
		public string YLabel
		{
			get { return yLabel; }
			set { yLabel = value; }
		}
		protected string yLabel = "y Axis";

		public string Title
		{
			get { return title; }
			set { title = value; }
		}
		protected string title = "Graph";

		public enum ColorModeType { Default, Inverted };
		protected struct ColumnData
			{
				public long count;
				public Brush brush;
			}

		public bool Antialiasing
		{
			get { return antialiasing; }
			set { antialiasing = value; }
		}
		bool antialiasing = false;

		/// <summary>
		/// Each colour has a brush and a pen kept in step with it, and the setters below rebuild
		/// both whenever the colour changes.
		/// </summary>
		Color fillColor = Color.Ivory;
		Brush fillBrush = new SolidBrush( Color.Ivory );
		Pen fillPen = new Pen( Color.Ivory );
		Color textColor = Color.Black;
		Brush textBrush = new SolidBrush( Color.Black );
		Pen textPen = new Pen( Color.Black );
		Color axisColor = Color.Black;
		Brush axisBrush = new SolidBrush( Color.Black );
		Pen axisPen = new Pen( Color.Black );
		Color zeroLineColor = Color.Magenta;
		Brush zeroLineBrush = new SolidBrush( Color.Magenta );
		Pen zeroLinePen = new Pen( Color.Magenta, 2.0F );
		Color tickLineColor = Color.Gainsboro;
		Brush tickLineBrush = new SolidBrush( Color.Gainsboro );
		Pen tickLinePen = new Pen( Color.Gainsboro );
		Color tickTextColor = Color.DarkBlue;
		Brush tickTextBrush = new SolidBrush( Color.DarkBlue );
		Pen tickTextPen = new Pen( Color.DarkBlue );
		Color cursorColor = Color.DeepPink;
		Brush cursorBrush = new SolidBrush( Color.DeepPink );
		Pen cursorPen = new Pen( Color.DeepPink, 2.0F );

		public Color FillColor 
		{
			get { return fillColor; }
			set
			{
				fillColor = value;
				fillBrush.Dispose(); fillPen.Dispose();
				fillBrush = new SolidBrush( fillColor );
				fillPen = new Pen( fillColor );
			}
		}

		public Brush FillBrush
		{
			get { return fillBrush; }
		}

		public Pen FillPen
		{
			get { return fillPen; }
		}

		public Color TextColor
		{
			get { return textColor; }
			set
			{
				textColor = value;
				textBrush.Dispose(); textPen.Dispose();
				textBrush = new SolidBrush( textColor );
				textPen = new Pen( textColor );
			}
		}

		public Brush TextBrush
		{
			get { return textBrush; }
		}

		public Pen TextPen
		{
			get { return textPen; }
		}

		public Color AxisColor 
		{
			get { return axisColor; }
			set
			{
				axisColor = value;
				axisBrush.Dispose(); axisPen.Dispose();
				axisBrush = new SolidBrush( axisColor );
				axisPen = new Pen( axisColor );
			}
		}

		public Brush AxisBrush
		{
			get { return axisBrush; }
		}

		public Pen AxisPen
		{
			get { return axisPen; }
		}

		public Color ZeroLineColor 
		{
			get { return zeroLineColor; }
			set
			{
				zeroLineColor = value;
				zeroLineBrush.Dispose(); zeroLinePen.Dispose();
				zeroLineBrush = new SolidBrush( zeroLineColor );
				// Zero-line and cursor pens are 2 pixels wide; the other pens are 1 pixel wide.
				zeroLinePen = new Pen( zeroLineColor, 2.0F );
			}
		}

		public Brush ZeroLineBrush
		{
			get { return zeroLineBrush; }
		}

		public Pen ZeroLinePen
		{
			get { return zeroLinePen; }
		}

		public Color TickLineColor 
		{
			get { return tickLineColor; }
			set
			{
				tickLineColor = value;
				tickLineBrush.Dispose(); tickLinePen.Dispose();
				tickLineBrush = new SolidBrush( tickLineColor );
				tickLinePen = new Pen( tickLineColor );
			}
		}

		public Brush TickLineBrush
		{
			get { return tickLineBrush; }
		}

		public Pen TickLinePen
		{
			get { return tickLinePen; }
		}

		public Color TickTextColor 
		{
			get { return tickTextColor; }
			set
			{
				tickTextColor = value;
				tickTextBrush.Dispose(); tickTextPen.Dispose();
				tickTextBrush = new SolidBrush( tickTextColor );
				tickTextPen = new Pen( tickTextColor );				
			}
		}

		public Brush TickTextBrush
		{
			get { return tickTextBrush; }
		}

		public Pen TickTextPen
		{
			get { return tickTextPen; }
		}

		public Color CursorColor
		{
			get { return cursorColor; }
			set
			{
				cursorColor = value;
				cursorBrush.Dispose(); cursorPen.Dispose();
				cursorBrush = new SolidBrush( cursorColor );
				cursorPen = new Pen( cursorColor, 2.0F );
			}
		}

		public Brush CursorBrush
		{
			get { return cursorBrush; }
		}

		public Pen CursorPen
		{
			get { return cursorPen; }
		}

		ColorModeType colorMode = ColorModeType.Default;

		public ColorModeType ColorMode
		{
			get { return colorMode; }
			set
			{
				colorMode = value;
				// Goes through the colour properties so brushes and pens follow the colours.
				// Default repeats the field initialisers.
				switch ( colorMode )
				{
					case ColorModeType.Default:
						FillColor = Color.Ivory;
						TextColor = Color.Black;
						AxisColor = Color.Black;
						ZeroLineColor = Color.Magenta;
						TickLineColor = Color.Gainsboro;
						TickTextColor = Color.DarkBlue;
						CursorColor = Color.DeepPink;
						break;
					case ColorModeType.Inverted:
						FillColor = Color.Black;
						TextColor = Color.WhiteSmoke;
						AxisColor = Color.WhiteSmoke;
						ZeroLineColor = Color.Magenta;
						TickLineColor = Color.DarkSlateGray;
						TickTextColor = Color.SlateGray;
						CursorColor = Color.DeepPink;
						break;
				}
			}
		}

		/// <summary>
		/// incrs and iforms are parallel arrays of 13 entries each, with iforms[i] being the label
		/// format for incrs[i]. dividers serves only the middle range.
		/// </summary>
		protected static float[] dividers = new float[]{1f, 2f, 5f, 10f, 20f, 25f, 50f, 100f, 200f, 250f, 500f, 1000f };
		protected static float[] incrs = new float[]{1f, .5f, .25f, .1f, .05f, .025f, .01f, .005f, .0025f, .001f, .0005f, .00025f, 0.0001f };
		protected static string[] iforms = new string[]{"0.0", "0.0", "0.00", "0.0", "0.00", "0.000", "0.00", "0.000", "0.0000", "0.000", "0.0000", "0.00000", "0.0000" };

		protected class TickFactors
		{
			public float incr;
			public string form;
		}	

		/// <summary>
		/// Picks a tick step for an axis that is extent pixels long and covers range data units,
		/// aiming for ticks about 100 pixels apart. For example, an extent of 450 wants ceil(4.5) =
		/// 5 ticks.
		/// </summary>
		protected TickFactors GetTickFactors( float extent, float range )
		{
			TickFactors tickFactors = new TickFactors();

			// Ticks don't have to be really frequent so let's say 100 pixels apart
			float numberOfTicks = (float) Math.Ceiling( extent / 100.0F );
			float incr;

			bool found = false;

			// Small ranges take the largest step in incrs that still gives enough ticks. Range 2
			// with 5 ticks skips 1 (2 ticks) and 0.5 (4 ticks) and takes 0.25 (8 ticks), with
			// format "0.00".
			if ( range <= 10.0F )
			{
				for ( int i = 0; i < incrs.Length; i++ )
				{
					if ( range / incrs[ i ] >= numberOfTicks )
					{
						tickFactors.incr = incrs[ i ];
						tickFactors.form = iforms[ i ];
						found = true; 
						break;
					}
				}

				// A range too small even for 0.0001 steps falls back to 0.00005.
				if ( !found )
				{
					tickFactors.incr = 0.00005F;
					tickFactors.form = "0.00000";
				}
			}
			else
			if ( range >= 10000.0 )
			{
				numberOfTicks = (float) Math.Ceiling( extent / 100.0F );
				// Large ranges start at a step of 1000 and use whole-number labels.
				incr = 1000F;

				while ( range / ( incr * 10F ) >= numberOfTicks ) incr *= 10F;

				tickFactors.incr = incr;
				tickFactors.form = "0";
			}
			else
			{
				numberOfTicks = (float) Math.Ceiling( extent / 100.0F );

				// Mid ranges scan dividers from 1000 down and take the first with enough ticks.
				// Range 500 with 5 ticks skips 1000, 500, 250 and 200 and takes 100.
				for ( int i = dividers.Length - 1; i >= 0; i-- )
				{
					if ( range / dividers[ i ] >= numberOfTicks )
					{
						tickFactors.incr = dividers[ i ];
						found = true;
						break;
					}
				}
				// Falls back to a step of 1 when even that gives too few ticks.
				if ( !found ) tickFactors.incr = 1.0F;
				tickFactors.form = "0";			
			}
			return tickFactors;
		}

		protected SizeF size;

		/// <summary>
		/// The size in pixels of the image that this SignalViewer paints.
		/// setting this property has the side effect of reallocating the
		/// image.
		/// </summary>
		public SizeF Size
		{
			get { return size; }
			set
			{
				size = value;
				// Width and height are truncated to int, so 640.7 gives 640 pixels; a zero width
				// or height makes the Bitmap constructor throw.
				if ( image != null ) image.Dispose();
				image = new Bitmap( (int) size.Width, (int) size.Height );
			}
		}

		/// <summary>
		/// The access to the bitmap where the image is being rendering.
		/// </summary>
		public Bitmap Image
		{
			get { return image;	}
		}
		protected Bitmap image;

		public class IndexBracket
		{
			public int start;
			public int end;
		}
		protected IndexBracket index;

		/// <summary>
		/// Fill in the returned rectangle with the size and location of the
		/// graph rectangle to be rendered.
		/// </summary>
		public abstract Rectangle GetGraphRectangle();

		/// <summary>
		/// Constructs the view with a specific size.
		/// </summary>
		/// <param name="size">The size of the bitmap we should allocate for this object.</param>
		public SignalView( SizeF size )
		{
			// Set through the property so the bitmap exists before any Render.
			Size = size;
		}

		/// <summary>
		/// This is the important function that plots the graph in the "image"
		/// bitmap.
		/// </summary>
		/// <param name="sources">The SignalSource to be rendered into the image.</param>
		/// <param name="thumbnail">Whether we are rendering a thumbnail or not.</param>
		public void Render( List<SignalSource> sources, bool thumbnail )
		{
			// Locks the bitmap object, so two calls of this method on the same bitmap do not
			// overlap.
			lock ( image )
			{
				List<SignalSet> sets = new List<SignalSet>();

				foreach ( SignalSource source in sources )
					sets.Add( source.Signals );

				// With no sources nothing is drawn and the image keeps its last contents.
				if ( sets.Count > 0 )
					Render( sets, thumbnail );
			}
		}

		public abstract void Render( List<SignalSet> sets, bool thumbnail );

		public abstract string SetMousePosition( float mouse_x, float mouse_y );
	}
}
