/*
 * Provides small WPF overlay and toolbar controls for the image viewer, each updated by its caller
 * rather than by data binding. FreeRotationGuide draws an outline and an axis between two points
 * and places its handle 7 units up and left of the top point. GammaCurve plots y = 80 −
 * (x/80)^γ·80 at 81 points on an 80-unit square, so γ 1 gives a straight diagonal. LeftBar fills a
 * popup with a 6×6 grid of layout buttons: hovering or focusing a button previews that size, and a
 * click closes the popup and raises ViewLayoutSelected. Opening the popup or leaving the grid
 * resets the preview to the layout reported by GetViewLayout.
 */
using PrineNia.Imaging;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Xml.Linq;
namespace PrineNia.Controls;
public partial class FreeRotationGuide : System.Windows.Controls.UserControl{public FreeRotationGuide(){InitializeComponent();}public void Update(Point top,Point bottom){OutlineGeometry.StartPoint=AxisGeometry.StartPoint=top;OutlineGeometry.EndPoint=AxisGeometry.EndPoint=bottom;HandlePosition.X=top.X-7;HandlePosition.Y=top.Y-7;}}
public partial class GammaCurve : System.Windows.Controls.UserControl{public GammaCurve(){InitializeComponent();}public void Update(double gamma){var points=new PointCollection(81);for(int i=0;i<=80;i++)points.Add(new Point(i,80-Math.Pow(i/80.0,gamma)*80));points.Freeze();Curve.Points=points;ValueText.Text=$"γ {gamma:0.00}";}}
public partial class LeftBar : System.Windows.Controls.UserControl{public Func<(int rows,int columns)>? GetViewLayout{get;set;}public event Action<int,int>? ViewLayoutSelected;public event Action? ThumbnailListRequested;public LeftBar(){InitializeComponent();/* No toolbar icons ship with the viewer, so the two buttons show their icon titles. */PrineNia.ApplicationServices.Localization.Bind(ThumbnailListButton,Peldevio.UI.Controls.ToolbarButtonBase.TextProperty,"IconTitle.ViewThumbList");PrineNia.ApplicationServices.Localization.Bind(ViewLayoutButton,Peldevio.UI.Controls.ToolbarButtonBase.TextProperty,"IconTitle.ViewViewLayout");ThumbnailListButton.Click+=(_,_)=>ThumbnailListRequested?.Invoke();for(int r=1;r<=6;r++)for(int c=1;c<=6;c++){int rows=r,columns=c;var b=new System.Windows.Controls.Button{Width=42,Height=42,FontSize=18,Foreground=System.Windows.Media.Brushes.Black};AutomationProperties.SetName(b,string.Format(PrineNia.ApplicationServices.Localization.Text("Wpf.LayoutDimensions"),columns,rows));b.MouseEnter+=(_,_)=>PreviewLayout(rows,columns);b.GotKeyboardFocus+=(_,_)=>PreviewLayout(rows,columns);b.Click+=(_,_)=>{ViewLayoutPopup.IsOpen=false;ViewLayoutSelected?.Invoke(rows,columns);};ViewLayoutChoices.Children.Add(b);}ViewLayoutButton.Click+=(_,_)=>ViewLayoutPopup.IsOpen=!ViewLayoutPopup.IsOpen;ViewLayoutPopup.Opened+=(_,_)=>PreviewCurrentLayout();ViewLayoutChoices.MouseLeave+=(_,_)=>PreviewCurrentLayout();Unloaded+=(_,_)=>ViewLayoutPopup.IsOpen=false;}
 /// <summary>
 /// When no GetViewLayout delegate is set, the preview falls back to 1×1, so at least one cell is
 /// always highlighted.
 /// </summary>
 void PreviewCurrentLayout(){var current=GetViewLayout?.Invoke()??(1,1);PreviewLayout(current.rows,current.columns);}
 /// <summary>
 /// This relies on the constructor adding the 36 buttons row by row, so index i maps to row i/6+1
 /// and column i%6+1; for example, index 8 is row 2, column 3. Cells inside the rows×columns block
 /// are highlighted. The top row is labelled with column numbers and the first column with row
 /// numbers, so the corner cell shows "1". Each call assigns new brushes.
 /// </summary>
 void PreviewLayout(int rows,int columns){for(int i=0;i<ViewLayoutChoices.Children.Count;i++){int r=i/6+1,c=i%6+1;bool active=r<=rows&&c<=columns;var b=(System.Windows.Controls.Button)ViewLayoutChoices.Children[i];b.Background=new System.Windows.Media.SolidColorBrush(active?System.Windows.Media.Color.FromRgb(123,139,157):System.Windows.Media.Color.FromRgb(27,33,41));b.Content=active?(r==1?$"{c}":c==1?$"{r}":""):"";}}}
public partial class MammoLabels : System.Windows.Controls.UserControl{public MammoLabels(MammographyInfo info){InitializeComponent();SideText.Text=info.Left?"L":"R";ViewText.Text=info.View;SideText.HorizontalAlignment=ViewText.HorizontalAlignment=info.Left?HorizontalAlignment.Right:HorizontalAlignment.Left;PrineNia.ApplicationServices.Localization.BindImageFontSize(this,System.Windows.Controls.Control.FontSizeProperty);}}
public partial class MouseCaptureRegion : System.Windows.Controls.UserControl{public MouseCaptureRegion(){InitializeComponent();}public void SetRectangle(Rect rectangle){SelectionGeometry.Rect=rectangle;}}
