/*
 * Draws one name-plate rectangle in a style picked by the plate string, using colours from
 * PlateLook. When PlatesV2 is off or the plate string is empty, it draws a flat fill and border
 * plus a few small marks for known styles. Otherwise a switch paints a layered design for each
 * known style and a plain box for anything else. The local helpers read the enclosing r, clock,
 * edge and s, so clock drives every sweep and pulse. The compact flag shrinks sizes and skips most
 * ornaments.
 */
using DralaLin.Presentation;
using Microsoft.Xna.Framework;

namespace DralaLin;

public sealed partial class ArenaGame : Game
{
    /// <summary>Draws a name plate in the given style; without the V2 plates only the flat art is drawn.</summary>
    private void DrawPlate(Rectangle r, string plate, double clock, bool compact = false)
    {
        // baseColor fills the body in every branch, and edge draws the frames, rivets and trims.
        var (baseColor,edge,accent)=PlateLook(plate);
        // Per-channel blend toward white.
        Color Lit(Color c,float w)=>Color.Lerp(c,Color.White,w);
        // Same, for shaded instead of lit.
        Color Dark(Color c,float w)=>Color.Lerp(c,Color.Black,w);
        // Flat 2px strips from top to bottom rather than a smooth gradient.
        void Band(Rectangle r,Color top,Color bottom)
        {
            // Max keeps at least one strip, so a zero-height rectangle still gets a 1px strip at
            // r.Y because the last strip's height is Min(2, count-index).
            int count=Math.Max(1,r.Height);
            // Colour steps by index/count, so at height 10 the strips sit at 0, .2, .4, .6 and .8
            // of the way to bottom, and the bottom colour itself is never reached.
            for(int index=0;index<count;index+=2)
                canvas.Rect(new Rectangle(r.X,r.Y+index,r.Width,Math.Min(2,count-index)),Color.Lerp(top,bottom,index/(float)count));
        }
        // This is the scale for rivets and jewels. It is assigned only on the styled path, just
        // before the switch, and the classic path returns before any helper that reads it runs.
        float s;
        // A small domed rivet with a highlight.
        void Rivet(Vector2 at)
        {
            // Three stacked discs form a dark rim, the edge-coloured dome and a highlight of fixed
            // size nudged up-left. At s=1 the rim radius is 2.6 and the dome 1.9; at the compact
            // s=.6 they are 1.72 and 1.26.
            canvas.Ellipse(at,2.2f*s+.4f,2.2f*s+.4f,Dark(edge,.5f));
            canvas.Ellipse(at,4*.4f*s+.3f,4*.4f*s+.3f,edge);
            canvas.Ellipse(at-new Vector2(4*.15f,4*.15f),4*.175f,4*.175f,Lit(edge,.7f));
        }
        // Drifting highlight across the top, like a foil catching the light
        void Shine(float strength)
        {
            // The phase repeats every 4 clock units, and the r.X term puts plates at different x
            // out of step; r.X=100 adds .1.
            double p=(clock*.25+r.X*.001)%1;
            // The beam shows only during the first 35% of each cycle.
            if(p>.35)return;
            // This maps p from 0 to .35 onto x running from 30px left of the plate to 30px past
            // its right edge, so the beam enters and leaves fully outside.
            float x=r.X-30+(float)(p/.35)*(r.Width+60);
            for(int beam=0;beam<3;beam++)
            {
                // Widths of 6, 4 and 2 get opacities of .12, .22 and .32 times strength, so the
                // stacked beams give a bright narrow core inside a soft wide glow.
                float width=6-beam*2;
                // The top edge is shifted right by half the height, which slants each beam.
                canvas.FillPolygon(
                    [new Vector2(x-width,r.Bottom),new Vector2(x+width,r.Bottom),
                    new Vector2(x+width+r.Height*.5f,r.Y),new Vector2(x-width+r.Height*.5f,r.Y)]
                    ,Canvas.WithOpacity(Color.White,strength*(.12f+.1f*beam)));
            }
        }
        if(!PlatesV2||plate==""){ // classic known plates draw their raw art
            canvas.Rect(r,baseColor);
            // An empty plate gets a 1px border and every other style a 2px one.
            canvas.Border(r,edge,plate==""?1:2);
            // Compact classic plates are only the box.
            if(compact)return;
            // Three petals sit CapSize in from each end, and the x offset side*-i*2 leans them
            // toward the centre; on the left they are at (0,-8), (2,-1) and (4,6).
            if(plate=="plate_legend")for(int side=-1;side<=1;side+=2)
            {
                var anchor=new Vector2(side<0?r.X+CapSize:r.Right-CapSize,r.Center.Y);
                Color petal=new Color(255,214,90);
                for(int i=0;i<3;i++)
                    canvas.Ellipse(anchor+new Vector2(side*-i*2,-8+i*7),2.5f,1.6f,petal);
            }
            // Uses the same petal layout as legend, in green.
            if(plate=="plate_mercy")for(int side=-1;side<=1;side+=2)
            {
                var anchor=new Vector2(side<0?r.X+CapSize:r.Right-CapSize,r.Center.Y);
                Color petal=new Color(120,200,120);
                for(int i=0;i<3;i++)
                    canvas.Ellipse(anchor+new Vector2(side*-i*2,-8+i*7),2.5f,1.6f,petal);
            }
            // Draws two 3px squares, one starting 7px from the left and one ending 6px short of
            // the right.
            if(plate=="plate_brass")foreach(int x in new[]{r.X+7,r.Right-9})
                canvas.Rect(new Rectangle(x,r.Center.Y-1,3,3),edge); // brass caps
            // Draws a 4px half-opacity strip along the bottom.
            if(plate=="plate_patron")
                canvas.Rect(new Rectangle(r.X,r.Bottom-4,r.Width,4),Canvas.WithOpacity(edge,.5f));
            return;
        }
        s=compact?.6f:1;
        // This is the inner frame margin; a 100x30 plate gets an inner rectangle of 90x20, or
        // 94x24 when compact.
        int m=compact?3:5;
        var inner=new Rectangle(r.X+m,r.Y+m,r.Width-m*2,r.Height-m*2);
        int[] ends={r.X+(compact?6:CapSize),r.Right-(compact?6:CapSize)}; // trim closes just short of each end
        switch(plate)
        {
            case "plate_brass":
                Band(r,Lit(baseColor,.25f),Dark(baseColor,.25f));
                canvas.Border(r,Dark(edge,.35f),2);
                // Bordering a rectangle 1px high draws a single highlight line just inside the
                // top.
                canvas.Border(new Rectangle(r.X+1,r.Y+1,r.Width-2,1),Lit(edge,.4f),1);
                canvas.Border(inner,Canvas.WithOpacity(Dark(baseColor,.4f),.9f),1);
                // This highlight sits 1px right and down from the dark inner line, so the pair
                // reads as a bevel.
                canvas.Border(new Rectangle(inner.X+1,inner.Y+1,inner.Width,inner.Height),
                    Canvas.WithOpacity(Lit(edge,.2f),.35f),1);
                // At full size there are two rivets per end, 6px below the top and 7px above the
                // bottom, pulled 3px toward the centre by the sign of cap minus r.Center.X (+3 on
                // the left, -3 on the right). Compact plates get one rivet per end at mid-height.
                if(!compact)foreach(int cap in ends)foreach(int y in new[]{ r.Y+6,r.Bottom-7 })
                    Rivet(new Vector2(cap-3*Math.Sign(cap-r.Center.X),y));
                else foreach(int cap in ends)Rivet(new Vector2(cap,r.Center.Y));
                Shine(.9f);
                return;
            case "plate_legend":
                // Ornate gold: bright frame, laurels at the ends and a star on top.
                Band(r,Lit(baseColor,.1f),Dark(baseColor,.3f));
                canvas.Border(r,edge,2);
                canvas.Border(inner,Canvas.WithOpacity(edge,.55f),1);
                Laurels(r,new Color(255,214,90),new Color(170,130,40),compact);
                // The star is centred 4px below the top and skipped when compact.
                if(!compact)Star(new Vector2(r.Center.X,r.Y+4),4,new Color(255,236,150));
                Shine(.7f);
                return;
            case "plate_mercy":
                // Sage mercy: laurels like legend in muted green, with jewels at the ends
                Band(r,Lit(baseColor,.12f),Dark(baseColor,.2f));
                canvas.Border(r,edge,2);
                canvas.Border(inner,Canvas.WithOpacity(edge,.35f),1);
                Laurels(r,new Color(130,206,128),new Color(70,130,70),compact);
                // The jewels sit on each trim end, and their radii scale with s while the dark
                // centre stays at .8.
                foreach(int x in ends){
					// Jewels
					var jewel=new Vector2(x,r.Center.Y);
					// At s=1 the rim is 4.2 by 3.8 and the body 2.4 by 2.2.
					canvas.Ellipse(jewel,4*.9f*s+.6f,4f*.8f*s+.6f,new Color(214,74,110)); // Rim
					canvas.Ellipse(jewel,2f*s+.4f,1.8f*s+.4f,new Color(255,150,176)); // Body
					canvas.Ellipse(jewel,.8f,.8f,new Color(140,30,60));
				}
                // Mercy draws no shine.
                return;
            case "plate_patron":
                {
                    // Earned-not-given heraldry: a tasselled banner strip, colour riding a stitched double rule.
                    int lead=compact?5:9;
                    // The banner body leaves lead pixels on each side for the tails.
                    var banner=new Rectangle(r.X+lead,r.Y,r.Width-lead*2,r.Height);foreach(int side in new[]{-1,1})
                    {
                        // cut lies 2px inside the banner, so each tail tucks under it. The third
                        // point sits lead*.6 inward from the outer edge at mid-height, which cuts
                        // a V notch 5.4px deep when lead is 9.
                        float edgeX=side<0?r.X:r.Right,cut=side<0?r.X+lead+2:r.Right-lead-2;
                        canvas.FillPolygon([new Vector2(cut,r.Y+2),new Vector2(edgeX,r.Y+2),
                            new Vector2(edgeX+side*-lead*.6f,r.Center.Y),new Vector2(edgeX,r.Bottom-2),
                            new Vector2(cut,r.Bottom-2)],Dark(baseColor,.3f));
                    }
                    // The banner is painted after the tails so it covers their overlap.
                    Band(banner,Lit(baseColor,.15f),Dark(baseColor,.2f));
                    canvas.Rect(new Rectangle(banner.X,banner.Bottom-(compact?3:5),banner.Width,compact?3:5),
                        Canvas.WithOpacity(Dark(baseColor,.45f),.8f));
                    // Stitch dashes run 2px below the top, every 7px (5 when compact), and stay
                    // 4px clear of the banner ends.
                    for(int x=banner.X+4;x<banner.Right-4;x+=compact?5:7)
                        canvas.Rect(new Rectangle(x,banner.Y+2,compact?2:3,1),
                            Canvas.WithOpacity(new Color(255,214,120),.8f));
                    // A matching stitch row runs 3px above the bottom.
                    for(int x=banner.X+4;x<banner.Right-4;x+=compact?5:7)
                        canvas.Rect(new Rectangle(x,banner.Bottom-3,compact?2:3,1),
                            Canvas.WithOpacity(new Color(255,214,120),.8f));
                    // break ends the method just as return would, since nothing follows the
                    // switch.
                    if(compact)break;
                    Heart(new Vector2(r.Center.X,r.Y+4),3,new Color(255,196,206));
                    
                    break;
                }
            case "plate_ledger":
                Band(r,Lit(baseColor,.08f),Dark(baseColor,.18f));
                for(int x=0;x<(compact?2:4);x++)
                {
                    // Rows are spread by integer division; at height 40 and full size they fall 4,
                    // 12, 20 and 28px below r.Y.
                    int y=r.Y+4+x*(r.Height-8)/Math.Max(1,compact?2:4);
                    var pts=new Vector2[6];
                    // Six points are spaced a fifth of the width apart between 4px insets. The
                    // wobble sin(ai*1.7+x)*1.3 is phase-shifted by row and has no clock term, so
                    // the lines stay still.
                    for(int ai=0;ai<6;ai++)
                        pts[ai]=new Vector2(r.X+4+ai*(r.Width-8)/5f,
                            y+(float)Math.Sin(ai*1.7+x)*1.3f);
                    Color facet=Canvas.WithOpacity(Dark(baseColor,.35f),.7f);
                    for(int ai=1;ai<6;ai++)canvas.Line(pts[ai-1],pts[ai],facet,1);
                }
                canvas.Border(r,Dark(baseColor,.5f),2);
                foreach(int bx in ends){
                    // The binding strip is 8px wide (4 when compact), spans the full height and is
                    // centred on each trim end.
                    var bound=new Rectangle(bx-(compact?2:4),r.Y,compact?4:8,r.Height);
                    Band(bound,Lit(edge,.25f),Dark(edge,.3f));
                    // Compact plates get one rivet at mid-height; full size adds one 6px below the
                    // top and another 7px above the bottom.
                    Rivet(new Vector2(bound.Center.X,r.Y+(compact?r.Height/2:6)));
                    if(!compact)Rivet(new Vector2(bound.Center.X,r.Bottom-7));
                }
                if(compact)break;
                // Four 8px strokes 3px apart are crossed by a diagonal, placed 48px in from the
                // right edge.
                var ink=Canvas.WithOpacity(new Color(44,26,14),.75f);
                int qx=r.Right-48;
                for(int i=0;i<4;i++)canvas.Line(
                    new Vector2(qx+i*3,r.Bottom-14),new Vector2(qx+i*3,r.Bottom-6),ink,1);
                canvas.Line(new Vector2(qx-2,r.Bottom-8),new Vector2(qx+11,r.Bottom-12),ink,1);
                break;
            case"plate_geode":
                canvas.Rect(r,baseColor);
                // The speckle count scales with area, so 200x40 gives 200 speckles; every third
                // one is light.
                for(int a=0;a<r.Width*r.Height/40;a++)
                {
                    float fx=(float)Hash(a,1),fy=(float)Hash(a,2);
                    canvas.Rect(new Rectangle(r.X+(int)(fx*(r.Width-2)),r.Y+(int)(fy*(r.Height-2)),1,1),
                        a%3==0?new Color(120,116,126):new Color(36,34,40));
                }
                // The cavity is inset from inner by 2px on the sides and 1px at the top and
                // bottom.
                var inset=new Rectangle(inner.X+2,inner.Y+1,inner.Width-4,inner.Height-2);
                canvas.Rect(inset,new Color(24,86,82));
                // Each tooth spans one step along the cavity top down to a point 4px across at the
                // bottom, with opacity .55 plus .3 times Hash(a,3).
                for(int a=inset.X;a<inset.Right;a+=compact?6:9)
                {
                    float t=(float)Hash(a,3);
                    Vector2 apex=new Vector2(a,inset.Y),left=new Vector2(a+4,inset.Bottom);
                    canvas.FillPolygon([apex,new Vector2(a+(compact?6:9),inset.Y),left],
                        Canvas.WithOpacity(new Color(60,170,156),.55f+.3f*t));
                }
                canvas.Border(inset,new Color(150,250,226),1);
                canvas.Border(r,new Color(70,68,76),2);
                for(int c=0;c<3;c++)
                {
                    double pulse=Math.Sin(clock*2.2+c*2.1); // Just above threshold: few at any moment.
                    // There are three sparkle spots at 20%, 50% and 80% of the width, alternating
                    // between 30% and 50% height. Each shows only while its sine exceeds .6, with
                    // phases offset by 2.1.
                    if(pulse<=.6)continue;
                    // Size ramps from 1 at pulse .6 to 4 at pulse 1, then is scaled by s plus .5;
                    // pulse .8 gives 2.5*s+.5.
                    Twinkle(new Vector2(
                        inset.X+inset.Width*(.2f+.3f*c),inset.Y+inset.Height*(.3f+.2f*(c%2))),
                        (float)(1+3*(pulse-.6)/.4)*s+.5f,new Color(230,255,250));
                }
                Shine(.5f);break;
            case "plate_starchart":
                Band(r,Lit(baseColor,.08f),Dark(baseColor,.25f));
                // A faint vertical grid runs every 16px (10 when compact) from 10px in, with one
                // horizontal line at mid-height.
                for(int bed=r.X+10;bed<r.Right;bed+=compact?10:16)
                    canvas.Rect(new Rectangle(bed,r.Y+2,1,r.Height-4),Canvas.WithOpacity(edge,.12f));
                canvas.Rect(new Rectangle(r.X+2,r.Center.Y,r.Width-4,1),Canvas.WithOpacity(edge,.12f));
                canvas.Border(r,Canvas.WithOpacity(edge,.8f),2);
                foreach(int cap in new[]{-1,1})
                {
                    // The tip sits 18px (8 when compact) in from each end, and both ends use the
                    // same offsets, so the two figures are not mirror images.
                    var tip=new Vector2(cap<0?r.X+(compact?8:18):r.Right-(compact?8:18),r.Center.Y);
                    var star=compact?
                        new[]{tip+new Vector2(-3,-3),tip+new Vector2(2,0),tip+new Vector2(-1,4)}:
                        new[]{tip+new Vector2(-10,-8),tip+new Vector2(-3,-2),tip+new Vector2(4,-9),
                              tip+new Vector2(9,3),tip+new Vector2(-2,8)};
                    // Only consecutive points are joined, so each figure is an open path.
                    for(int i=0;i+1<star.Length;i++)canvas.Line(star[i],star[i+1],
                        Canvas.WithOpacity(edge,.45f),1);
                    for(int i=0;i<star.Length;i++)
                    {
                        // Pulse runs from .2 to 1 and drives both radius and opacity; cap shifts
                        // the phase so the two ends differ.
                        float pulse=(float)(.6+.4*Math.Sin(clock*3+i*1.9+cap));
                        canvas.Ellipse(star[i],1.1f*pulse+.3f,1.1f*pulse+.3f,
                            Canvas.WithOpacity(new Color(255,248,220),pulse));
                    }
                }
                if(compact)break;
                var crown=new Vector2(r.Center.X,r.Y+4);
                Twinkle(crown,4,new Color(236,238,255));
                break;
            case"plate_seal":
                canvas.Rect(r,baseColor);
                // Cracks sit at 15%, 45% and 75% of the width (two when compact). Each runs from
                // the top to a fold 8px right at 45% height, then to 3px right at the bottom, with
                // the lower part fainter.
                for(int s2=0;s2<(compact?2:3);s2++)
                {
                    var crack=new Vector2(r.X+r.Width*(.15f+.3f*s2),r.Y);
                    Vector2 fold=crack+new Vector2(8,r.Height*.45f),tip=crack+new Vector2(3,r.Height);
                    canvas.Line(crack,fold,Canvas.WithOpacity(new Color(214,176,84),.45f),1);
                    canvas.Line(fold,tip,Canvas.WithOpacity(new Color(214,176,84),.3f),1);
                }
                canvas.Border(r,edge,2);
                canvas.Border(inner,Canvas.WithOpacity(edge,.35f),1);
                // The seal centre is 14px (7 when compact) from the left edge, with a radius of 9
                // or 4.5.
                int mark=compact?7:14;var seal=new Vector2(r.X+mark,r.Center.Y);
                float sr=compact?4.5f:9;
                // Eight lobes at 45-degree steps are centred .75 of the radius out, each .38 of
                // the radius. They are drawn before the body, which covers their inner halves and
                // leaves a scalloped rim.
                for(int k=0;k<8;k++)
                {
                    double ang=Math.PI*2*k/8;
                    canvas.Ellipse(seal+new Vector2((float)Math.Cos(ang),
                        (float)Math.Sin(ang))*sr*.75f,sr*.38f,sr*.38f,new Color(150,24,34));
                }
                canvas.Ellipse(seal,sr*.85f,sr*.85f,new Color(176,30,42));
                canvas.Ellipse(seal,sr*.55f,sr*.55f,new Color(206,52,58));
                // At full size, rays run from 2.2 to 4.6 times each EightWays vector; the centre
                // dot is drawn last, over them.
                if(!compact)foreach(Vector2 a in EightWays)
                    canvas.Line(seal+a*2.2f,seal+a*4.6f,new Color(255,200,120),1);
                canvas.Ellipse(seal,compact?1:2,compact?1:2,new Color(255,214,130));
                Shine(.45f);break;
            case "plate_driftwood":
                Band(r,Lit(baseColor,.15f),Dark(baseColor,.12f));
                // Grain rows are spaced like the ledger rows, and each line slopes 1px down or up
                // across the width, alternating by row.
                for(int g=0;g<(compact?2:4);g++)
                {
                    int y=r.Y+3+g*(r.Height-6)/Math.Max(1,compact?2:4);
                    canvas.Line(new Vector2(r.X+3,y),new Vector2(r.Right-3,y+(g%2==0?1:-1)),
                        Canvas.WithOpacity(Dark(baseColor,.3f),.6f),1);
                }
                canvas.Border(r,Dark(baseColor,.45f),2);
                // Each end gets 5 slanted lashing strokes (3 when compact), and each light thick
                // stroke has a 1px dark stroke 1px lower as shading.
                foreach(int x in ends)for(int g=0;g<(compact?3:5);g++)
                {
                    int y=r.Y+1+g*(r.Height-2)/(compact?3:5);
                    canvas.Line(new Vector2(x-(compact?3:5),y),new Vector2(x+(compact?3:5),y+(compact?2:3)),
                        new Color(214,190,130),(compact?1.5f:2.5f));
                    canvas.Line(new Vector2(x-(compact?3:5),y+1),new Vector2(x+(compact?3:5),y+(compact?3:4)),
                        new Color(150,122,74),1);
                }
                if(compact)break;
                // Three nail heads sit at fixed fractions of the plate; on a 200x40 plate,
                // (.32,.25) lands 64px right and 10px down from the corner.
                foreach((float fx,float fy) in new[]{(.32f,.25f),(.72f,.78f),(.76f,.70f)})
                {
                    float nail=r.X+r.Width*fx,nj=r.Y+r.Height*fy;
                    var head=new Vector2(nail,nj);
                    canvas.Ellipse(head,2.4f,2f,new Color(226,222,210));
                    canvas.Ellipse(head,1f,.8f,new Color(120,112,100));
                }
                break;
            case "plate_ghostlight":
                {
                    Band(r,Lit(baseColor,.06f),Dark(baseColor,.2f));
                    // rex swings between .1 and 1 and scales the bolt, frame and orb brightness
                    // together.
                    float rex=(float)(.55+.45*Math.Sin(clock*1.8));
                    for(int d=0;d<(compact?2:4);d++)
                    {
                        // Each bolt's x is 12% in, plus Edge times d, as a fraction of the width.
                        float bx=r.X+r.Width*(.12f+Edge*d);
                        var bolt=new Vector2[4];
                        // Vertices sit at 0, 1/3, 2/3 and full height, with x shifted by
                        // (Hash(d,j)-.5)*8.
                        for(int j=0;j<4;j++)bolt[j]=new Vector2
                            (bx+(float)(Hash(d,j)-.5)*8f,r.Y+r.Height*j/3f);
                        for(int j=0;j<3;j++)
                        {
                            // Each segment is drawn twice, first as a wide faint violet glow and
                            // then as a 1px bright core.
                            canvas.Line(bolt[j],bolt[j+1],Canvas.WithOpacity(new Color(150,100,255),.25f*rex),compact?2:4);
                            canvas.Line(bolt[j],bolt[j+1],Canvas.WithOpacity(new Color(214,190,255),.8f*rex),1);
                        }
                    }
                    canvas.Border(r,Dark(edge,.45f),2);
                    // A second border over the same rectangle adds a pulsing edge-coloured line on
                    // top of the dark frame.
                    canvas.Border(new Rectangle(r.X,r.Y,r.Width,r.Height),
                        Canvas.WithOpacity(edge,.25f*rex),1);
                    // Orbs sit on the trim ends, with opacity running from .55 to 1 with rex.
                    foreach(int ex in ends)canvas.Ellipse(new Vector2(ex,r.Center.Y),
                        compact?1.5f:2.5f,compact?1.5f:2.5f,
                        Canvas.WithOpacity(new Color(150,240,200),.5f+.5f*rex));
                }break;
            default:
                // Unknown styles get the same plain box as the classic path.
                canvas.Rect(r,baseColor);
                canvas.Border(r,edge,2);
                break;
        }
    }
}
