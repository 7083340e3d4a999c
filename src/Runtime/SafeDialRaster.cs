/*
 * Draws the safe's dial overlay into a transparent 256×288 RGBA texture laid out on a 128×144
 * logical grid at two texels per unit. The static constructor caches each texel's radius and phase
 * around the dial centre at logical (64, 60). From a SafeSnapshot and the server time, Paint
 * layers a track ring, target arc, countdown ring, pointer, text label and a row of step pips into
 * Pixels. AddOutline then gives every mark a dark border in OutlinedPixels before upload. The
 * buffers are static and shared, so each Paint overwrites the previous image.
 */
using Unity.Collections;
using Unity.Netcode;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using IndustrialGoldSafe.Core;
using HarmonyX = HarmonyLib.Harmony;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using System;
using System.Reflection;
using System.Linq;

namespace IndustrialGoldSafe.Runtime
{
    internal static class SafeDialRaster
    {
        internal const int LogicalWidth=128,LogicalHeight=144,PixelDensity=2;
        internal const int Width=LogicalWidth*PixelDensity,Height=LogicalHeight*PixelDensity;
        private static readonly Color32[] Pixels=new Color32[Width*Height];
        private static readonly Color32[] OutlinedPixels=new Color32[Width*Height];
        private static readonly Color32 Outline=new Color32(0,0,0,245);
        private static readonly double[] Radii=new double[Width*Height];
        private static readonly double[] Phases=new double[Width*Height];
        private static readonly Color32 Track=new Color32(185,109,45,130);
        private static readonly Color32 Target=new Color32(246,158,58,230);
        private static readonly Color32 Pointer=new Color32(232,228,205,230);
        private static readonly Color32 Timer=new Color32(182,154,106,126);
        private static readonly Color32 Success=new Color32(156,193,113,230);
        private static readonly Color32 Failure=new Color32(221,99,63,230);

        static SafeDialRaster()
        {
            for (int row=0;row<Height;row++)
            {
                for (int column=0;column<Width;column++)
                {
                    int index=row*Width+column;
                    // Logical coordinates are centred on the dial at (64, 60), with y growing
                    // downward in row order.
                    double logicalX=(column+.5)/PixelDensity-64;
                    double logicalY=(row+.5)/PixelDensity-60;
                    Radii[index]=Math.Sqrt(logicalX*logicalX+logicalY*logicalY);
                    // Atan2(x, -y) puts phase 0 straight up and increases clockwise. A texel
                    // directly right of the centre gets a quarter turn, matching the pointer
                    // formula in Paint.
                    Phases[index]=QteMath.WrapPhase(Math.Atan2(logicalX,-logicalY)/(Math.PI*2));
                }
            }
        }

        /// <summary>
        /// Each string is a 5×7 bitmap read row by row at index row*5+column, where '1' inks a
        /// texel. The string at position i draws the character at position i of Alphabet.
        /// </summary>
        private static readonly string[] Glyphs={
            "01111100001000001110000010000111110","11110100011000111110100001000010000",
            "01110100011000111111100011000110001","01111100001000010000100001000001111",
            "11111100001000011110100001000011111","10001110111010110101100011000110001",
            "11111001000010000100001000010011111","10000100001000010000100001000011111",
            "01110100011000110001100011000101110","10001100101010011000101001001010001",
            "11110100011000110001100011000111110","10001110011100110101100111001110001",
            "01110010000100001000010000100001110","01110000100001000010000100001001110",
            "00000000000000000000000000010000100"
        };

        private const string Alphabet="SPACEMILOKDN[].";

        internal static Texture2D CreateTexture()
        {
            // The final argument makes the texture linear; point filtering and clamping keep
            // texels sharp right up to the edges.
            Texture2D texture=new Texture2D(Width,Height,TextureFormat.RGBA32,false,true);
            texture.name="IndustrialGoldSafe.TransparentDial";
            texture.filterMode=FilterMode.Point;
            texture.wrapMode=TextureWrapMode.Clamp;
            texture.hideFlags=HideFlags.HideAndDontSave;
            return texture;
        }

        internal static void Paint(Texture2D texture,SafeSnapshot state,double serverTime,bool pending)
        {
            double pointerTurns=QteMath.Pointer(serverTime,state);
            double angle=pointerTurns*Math.PI*2;
            // Centre of the pointer on the 45-unit track, using the same top-zero, clockwise
            // convention as Phases.
            double pointerX=64+45*Math.Sin(angle),pointerY=60-45*Math.Cos(angle);
            // Before the step starts, the label shows "..." and the countdown ring stays full.
            bool preparing=serverTime<state.StepStartTime;
            string label=state.Mode==SafeMode.Open?"OPEN"
                :state.Mode==SafeMode.Jammed?"LOCKED":state.Mode==SafeMode.Failed?"MISS"
                :preparing||pending?"...":"[SPACE]";
            Color32 labelColor=state.Mode==SafeMode.Open?Success
                :state.Mode==SafeMode.Jammed||state.Mode==SafeMode.Failed?Failure:Pointer;
            // Each glyph is 5 units wide plus a 1-unit gap, so "[SPACE]" spans 7*6-1=41 units and
            // starts at x=43.5.
            double labelX=(LogicalWidth-(label.Length*6-1))/2.0,labelY=57;
            // The 0.001 floor avoids dividing by zero when the deadline equals the step start.
            double timerDuration=Math.Max(.001,state.Deadline-state.StepStartTime);
            double timerAmount=preparing?1:Math.Max(0,Math.Min(1,(state.Deadline-serverTime)/timerDuration));
            // Pips are capped at 30. Up to 14 pips use a 3-unit gap, more use 1, and widths shrink
            // to fit 100 units with at most 5 each. So 5 pips give width 5, strip 37 and start
            // 45.5; 20 pips give width 4.05, strip 100 and start 14.
            int pips=Math.Max(0,Math.Min(30,state.Step));
            double advance=pips>14?1:3;
            double pipWidth=Math.Min(5,(100-Math.Max(0,pips-1)*advance)/Math.Max(1,pips));
            double stripWidth=pips*pipWidth+Math.Max(0,pips-1)*advance;
            double pipStartX=(LogicalWidth-stripWidth)/2.0;

            for (int row=0;row<Height;row++)
            {
                for (int column=0;column<Width;column++)
                {
                    int index=row*Width+column;
                    double logicalX=(column+.5)/PixelDensity,logicalY=(row+.5)/PixelDensity;
                    double radius=Radii[index],phase=Phases[index];
                    Color32 ink=default(Color32);
                    // Later layers overwrite earlier ones, so the pointer, label and pips draw
                    // over the rings. The target arc is hidden while pending is set.
                    if (Math.Abs(radius-45)<.6) ink=Track;
                    if (!pending&&Math.Abs(radius-45)<2.1
                        &&QteMath.CircleDistance(phase,state.TargetCenter)<=state.TargetWidth/2)
                        ink=Target;
                    // The countdown ring at radius 53 fills clockwise from the top up to the
                    // remaining fraction.
                    if (Math.Abs(radius-53)<.5&&phase<timerAmount) ink=Timer;
                    if (Math.Abs(logicalX-pointerX)<1.65&&Math.Abs(logicalY-pointerY)<1.65)
                        ink=Pointer;
                    int glyphX=(int)Math.Floor(column/(double)PixelDensity-labelX);
                    int glyphY=row/PixelDensity-(int)labelY;
                    // glyphX%6 picks the column inside a glyph's 6-unit cell; column 5 is the gap.
                    int glyph=glyphX>=0?glyphX/6:-1,glyphColumn=glyphX%6;
                    if (glyph>=0&&glyph<label.Length&&glyphColumn>=0&&glyphColumn<5
                        &&glyphY>=0&&glyphY<7)
                    {
                        int letter=Alphabet.IndexOf(label[glyph]);
                        if (letter>=0&&Glyphs[letter][glyphY*5+glyphColumn]=='1') ink=labelColor;
                    }
                    if (pips>0&&logicalY>=125&&logicalY<127)
                    {
                        double stripX=column/(double)PixelDensity-pipStartX;
                        int pip=stripX>=0?(int)Math.Floor(stripX/(pipWidth+advance)):-1;
                        if (pip>=0&&pip<pips&&stripX%(pipWidth+advance)<pipWidth)
                            ink=Target;
                    }
                    // Rows are stored flipped because row 0 of a Texture2D is the bottom of the
                    // image.
                    Pixels[(Height-1-row)*Width+column]=ink;
                }
            }
            AddOutline();
            texture.SetPixels32(OutlinedPixels);
            // Uploads without mipmaps and keeps the texture readable for the next Paint.
            texture.Apply(false,false);
        }

        /// <summary>
        /// Coordinates outside the texture count as empty.
        /// </summary>
        private static bool HasMark(int x,int y)
        {
            return x>=0&&x<Width&&y>=0&&y<Height&&Pixels[y*Width+x].a!=0;
        }

        private static void AddOutline()
        {
            for (int y=0;y<Height;y++)
            {
                for (int x=0;x<Width;x++)
                {
                    int index=y*Width+x;
                    Color32 ink=Pixels[index];
                    // Reads Pixels and writes OutlinedPixels, so new outline texels do not spread
                    // further. Each empty texel touching ink in its 8-neighbourhood takes the
                    // outline colour.
                    if (ink.a==0)
                    {
                        bool nearbyInk=false;
                        for (int dy=-1;dy<=1&&!nearbyInk;dy++)
                            for (int dx=-1;dx<=1;dx++)
                                if (HasMark(x+dx,y+dy)) { nearbyInk=true; break; }
                        if (nearbyInk) ink=Outline;
                    }
                    OutlinedPixels[index]=ink;
                }
            }
        }
    }
}
