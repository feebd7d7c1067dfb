using System.Drawing;

/// <summary>
/// A blocky 5x7 bitmap font. Each glyph advances 6 units times scale; a character it lacks draws
/// nothing but still advances.
/// </summary>
internal static class Pixel {
 const string Chars="ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789%-.";
 // Seven rows a glyph, one number a row, the 16 bit being the leftmost of the five cells.
 static readonly byte[,] Rows={
  {14,17,17,31,17,17,17},{30,17,17,30,17,17,30},{14,17,16,16,16,17,14},{30,17,17,17,17,17,30},{31,16,16,30,16,16,31},{31,16,16,30,16,16,16},{14,17,16,23,17,17,15},
  {17,17,17,31,17,17,17},{14,4,4,4,4,4,14},{7,2,2,2,2,18,12},{17,18,20,24,20,18,17},{16,16,16,16,16,16,31},{17,27,21,21,17,17,17},{17,25,21,19,17,17,17},
  {14,17,17,17,17,17,14},{30,17,17,30,16,16,16},{14,17,17,17,21,18,13},{30,17,17,30,20,18,17},{15,16,16,14,1,1,30},{31,4,4,4,4,4,4},{17,17,17,17,17,17,14},
  {17,17,17,17,17,10,4},{17,17,17,21,21,21,10},{17,17,10,4,10,17,17},{17,17,10,4,4,4,4},{31,1,2,4,8,16,31},
  {14,17,19,21,25,17,14},{4,12,4,4,4,4,14},{14,17,1,2,4,8,31},{31,2,4,2,1,17,14},{2,6,10,18,31,2,2},{31,16,30,1,1,17,14},{6,8,16,30,17,17,14},{31,1,2,4,8,8,8},{14,17,17,14,17,17,14},{14,17,17,15,1,2,12},
  {24,25,2,4,8,19,3},{0,0,0,31,0,0,0},{0,0,0,0,0,12,12}};
 public static void Draw(Graphics g,string text,int x,int y,int scale,Color color){using(var b=new SolidBrush(color))for(int i=0;i<text.Length;i++){int k=Chars.IndexOf(text[i]);if(k<0)continue;for(int r=0;r<7;r++)for(int c=0;c<5;c++)if((Rows[k,r]>>(4-c)&1)!=0)g.FillRectangle(b,x+(i*6+c)*scale,y+r*scale,scale,scale);}}
}
