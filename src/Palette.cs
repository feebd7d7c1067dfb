using System.Drawing;

/// <summary>
/// The colour themes offered by EDIT. The first is the fallback for a missing or unknown id.
/// </summary>
internal sealed class Palette { public string Id,Name;public Color Background,Ink,Muted,Primary,Secondary,Warning,Track,Button;
 static Color C(int r,int g,int b){return Color.FromArgb(r,g,b);}
 public static readonly Palette[] All={
  new Palette{Id="classic",Name="Classic",Background=C(17,19,35),Ink=C(221,226,250),Muted=C(141,153,184),Primary=C(111,239,219),Secondary=C(183,162,255),Warning=C(255,193,111),Track=C(40,44,64),Button=C(27,29,51)},
  new Palette{Id="phosphor",Name="Green Phosphor",Background=C(8,20,10),Ink=C(190,255,190),Muted=C(90,145,95),Primary=C(80,250,120),Secondary=C(170,230,90),Warning=C(255,200,60),Track=C(24,48,28),Button=C(14,32,18)},
  new Palette{Id="amber",Name="Amber Terminal",Background=C(24,16,6),Ink=C(255,214,150),Muted=C(170,120,60),Primary=C(255,176,0),Secondary=C(255,140,40),Warning=C(255,80,60),Track=C(56,38,14),Button=C(36,24,8)}};
}
