/*
 * Converts raw frame buffers into the bytes the viewer displays. Gray16 frames are either windowed
 * down to Gray8 or inverted in 16 bits. Gray8 frames get contrast stretch, gamma and a user table,
 * and 24/32-bit color frames get per-channel gamma and tables. PreprocessForDisplay is the entry
 * point: it picks one branch by pixel format and hands back possibly new bytes, stride and format
 * by reference. Every branch that changes pixels works on a clone or a freshly built array, so the
 * caller's frame stays raw and can be processed again when settings change. The flags and tables
 * it reads are fields set by the property handlers of this class.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Valrolor.UI;
using Valrolor.BaseViews.Resources;

namespace Valrolor.BaseViews.Images;
public partial class Image2DViewer : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Auto is the zero value and marks an unknown or unsupported layout; the other members name
    /// concrete byte layouts.
    /// </summary>
    public enum ImagePixelFormat { Auto = 0, Gray8, Gray16, Bgr24, Rgb24, Bgr32, Bgra32 }

    bool _enableGray8AutoStretch, _applyGray8Lut, _useGray8Gamma, _enableGray8ManualStretch;
    byte _gray8StretchMin, _gray8StretchMax = 255;
    bool _convertGray16To8 = true;
    bool _gray16AutoWindow, _g16Invert, _useGray16Lut = true;
    bool _applyBgrLut, _useBgrGamma;

    [Browsable(false)] public WriteableBitmap? Surface => _surface;
    [Browsable(false)] public long FrameCount => _frameCount;
    [Browsable(false)] public double Fps => _fps;

    public event EventHandler? FrameUpdated;
    public event EventHandler<ErrorEventArgs>? ImageLoadFailed;
    public event PropertyChangedEventHandler? PropertyChanged;

    void OnPropertyChanged([CallerMemberName] string propertyName=""){PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(propertyName));}
    void OnDisplayCorrectorImagePanelChanged(bool value){OnPropertyChanged(nameof(DisplayCorrectorImagePanel));}

    #region Corrections des couleurs

    /// <summary>
    /// Holds either a raw pixel buffer with its geometry and resolution, or a frozen bitmap to show
    /// as-is; the second constructor leaves Bytes null and the numeric properties zero.
    /// </summary>
    sealed class ImageFrame
	{
		public ImageFrame(byte[] bytes,int width,int height,int stride,ImagePixelFormat format,double dpiX,double dpiY)
		{Bytes=bytes;Width=width;Height=height;Stride=stride;Format=format;DpiX=dpiX;DpiY=dpiY;}
		public ImageFrame(WriteableBitmap frozenBitmap)
		{FrozenBitmap=frozenBitmap;}
		public byte[] Bytes
		{get;}
		public int Width
		{get;}
		public int Height
		{get;}
		public int Stride
		{get;}
		public ImagePixelFormat Format
		{get;}
		public double DpiX
		{get;}
		public double DpiY
		{get;}
		public WriteableBitmap? FrozenBitmap
		{get;}
	}

	public static byte[] BuildIdentityLut8(){var lut=new byte[256];for(int i=0;i<lut.Length;i++)lut[i]=(byte)i;return lut;}
    /// <summary>
    /// The exponent is 1/gamma, so gamma above 1 brightens: gamma 2 maps input 64 to
    /// (64/255)^0.5*255 ≈ 127.7, stored as 128; Math.Max keeps a zero gamma from dividing by zero.
    /// </summary>
    public static byte[] BuildGammaLut(double gamma){var lut=new byte[256];double exponent=1/Math.Max(.000001,gamma);
        for(int i=0;i<lut.Length;i++)lut[i]=(byte)Clamp(Math.Round(Math.Pow(i/255d,exponent)*255),0,255);return lut;}
    public static byte[] BuildGray16Lut(ushort black,ushort white,bool invert)
    {
		// One entry per possible 16-bit value turns conversion into a lookup; range is at least 1
		// so white at or below black cannot divide by zero.
		var lut=new byte[65536];int range=Math.Max(1,white-black);
		for(int i=0;i<lut.Length;i++)lut[i]=MapGray16Value(i,black,range,invert);
		return lut;
	}
    /// <summary>
    /// A null or wrongly sized table falls back to identity; otherwise a copy is kept so later
    /// edits to the caller's array do not reach the display.
    /// </summary>
    static byte[] CopyLut(byte[]? value)=>value==null||value.Length!=256?BuildIdentityLut8():(byte[])value.Clone();
    void RebuildGray16Lut()=>_gray16Lut=BuildGray16Lut(_g16Black,_g16White,_g16Invert);
    void PreprocessForDisplay(ref byte[] bytes,int width,int height,ref int stride,ref ImagePixelFormat format)
    {
        // Conversion writes a new array with exactly width bytes per row, so stride becomes width
        // and no clone is needed; inversion without conversion stays 16-bit and clones first to
        // leave the source frame untouched.
        if(format==ImagePixelFormat.Gray16){if(_convertGray16To8){bytes=MapGray16To8(bytes,stride,width,height);stride=width;
                    format=ImagePixelFormat.Gray8;if(HasGray8Corrections)ApplyGray8Corrections(bytes,stride,width,height);}
            else if(_g16Invert){bytes=(byte[])bytes.Clone();InvertGray16InPlace(bytes,stride,width,height);}}
        else{if(format==ImagePixelFormat.Gray8&&HasGray8Corrections){bytes=(byte[])bytes.Clone();ApplyGray8Corrections(bytes,stride,width,height);}
            else{bool color=_useBgrGamma||_applyBgrLut;if(color)color=format is ImagePixelFormat.Bgr24 or ImagePixelFormat.Rgb24 or ImagePixelFormat.Bgr32 or ImagePixelFormat.Bgra32;
                if(color){bytes=(byte[])bytes.Clone();ApplyColorCorrections(bytes,stride,width,height,format);}}}}
    bool HasGray8Corrections=>_enableGray8ManualStretch||_enableGray8AutoStretch||_useGray8Gamma||_applyGray8Lut;
    void ApplyGray8Corrections(byte[] bytes,int stride,int width,int height){
		int min=_gray8StretchMin,max=_gray8StretchMax;
		// Manual levels take priority over auto stretch; the scan reads only the width bytes of
		// each row and skips stride padding.
		if(!_enableGray8ManualStretch&&_enableGray8AutoStretch){min=255;max=0;for(int y=0;y<height;y++){int start=y*stride,end=start+width;for(int x=start;x<end;x++){if(bytes[x]<min)min=bytes[x];if(bytes[x]>max)max=bytes[x];}}}
		int range=max-min;bool canStretch=range>0&&(_enableGray8ManualStretch||_enableGray8AutoStretch);
		// Stretch maps min..max onto 0..255 and clamps values outside, e.g. min 50, max 150, v 100
		// gives 50*255/100 = 127; gamma is then looked up, then the user table.
		for(int y=0;y<height;y++){int start=y*stride,end=start+width;for(int x=start;x<end;x++){int v=bytes[x];if(canStretch)v=Math.Max(0,Math.Min(range,v-min))*255/range;if(_useGray8Gamma)v=_gray8GammaLut[v];bytes[x]=_applyGray8Lut?_gray8Lut[v]:(byte)v;}}
	}
	
    byte[] MapGray16To8(byte[] source,int stride,int width,int height){int black=_g16Black,white=_g16White;byte[]? lut=_useGray16Lut?_gray16Lut:null;
		// The auto window uses this frame's own minimum and maximum and ignores the precomputed
		// table, which encodes the fixed black and white levels.
		if(_gray16AutoWindow){(black,white)=MinMaxGray16(source,stride,width,height);lut=null;}
		int range=Math.Max(1,white-black);var output=new byte[checked(width*height)];
		for(int y=0;y<height;y++){int row=y*stride,outRow=y*width;for(int x=0;x<width;x++){int v=ReadGray16(source,row+x*2);output[outRow+x]=lut==null?MapGray16Value(v,black,range,_g16Invert):lut[v];}}return output;
	}
    /// <summary>
    /// Example: black 1000, range 2000, value 2000 gives 1000*255/2000 = 127, or 128 when inverted;
    /// values below black give 0 and above white give 255.
    /// </summary>
    static byte MapGray16Value(int value,int black,int range,bool invert){int mapped=Math.Max(0,Math.Min(range,value-black))*255/range;return(byte)(invert?255-mapped:mapped);}
    static (int Min,int Max) MinMaxGray16(byte[] source,int stride,int width,int height)
    {
		int min=65535,max=0;for(int y=0;y<height;y++){int row=y*stride;for(int x=0;x<width;x++){int v=ReadGray16(source,row+x*2);if(v<min)min=v;if(v>max)max=v;}}
		return(min,max);
	}
    /// <summary>
    /// Samples are little-endian: the low byte comes first.
    /// </summary>
    static int ReadGray16(byte[] data,int index){return data[index]|(data[index+1]<<8);}
    static void InvertGray16InPlace(byte[] data,int stride,int width,int height){
		for(int y=0;y<height;y++){int row=y*stride;for(int x=0;x<width;x++){int i=row+x*2;int v=65535-ReadGray16(data,i);data[i]=(byte)v;data[i+1]=(byte)(v>>8);}}
	}
    void ApplyColorCorrections(byte[] data,int stride,int width,int height,ImagePixelFormat format){
		// In 32-bit formats the fourth byte is left as is; green is always at offset 1, while
		// Rgb24 swaps blue and red to offsets 2 and 0.
		int bytesPerPixel=(format==ImagePixelFormat.Bgra32||format==ImagePixelFormat.Bgr32)?4:3;
		int blue=format==ImagePixelFormat.Rgb24?2:0,red=2-blue;
		for(int y=0;y<height;y++){int row=y*stride;for(int x=0;x<width;x++){int pixel=row+x*bytesPerPixel;
		// Gamma is applied before the per-channel tables, so the tables see gamma-corrected
		// values.
		if(_useBgrGamma){data[pixel+blue]=_bgrGammaLut[data[pixel+blue]];data[pixel+1]=_bgrGammaLut[data[pixel+1]];data[pixel+red]=_bgrGammaLut[data[pixel+red]];}
		if(_applyBgrLut){data[pixel+blue]=_bgrLutB[data[pixel+blue]];data[pixel+1]=_bgrLutG[data[pixel+1]];data[pixel+red]=_bgrLutR[data[pixel+red]];}}} }
	#endregion
}
