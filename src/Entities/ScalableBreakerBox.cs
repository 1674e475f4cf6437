/*
 * Sizes a lightning breaker box to its placed width and height and draws it as a nine-slice frame
 * of 8×8 tiles cut from one texture. The frame sits over a black outline, and boxes at least 24 by
 * 24 also get a power symbol and a handle.
 */
using System.Runtime.CompilerServices;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.DorsaTra.Entities;

[CustomEntity("DorsaTra/ScalableBreakerBox")]
[Tracked]
public class ScalableBreakerBox : LightningBreakerBox
{
    public MTexture PowerSymbol, Handle;
    
    public MTexture[,] nineSlice = new MTexture[3, 3];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ScalableBreakerBox(EntityData e, Vector2 levelOffset) : base(e, levelOffset)
    {
        Collider.Width = e.Width;
        Collider.Height = e.Height;

        // The first index picks the column (x) and the second the row (y), so [1,0] is the top edge
        // and [0,1] the left edge.
        for (int column = 0; column < 3; column++)
        {
            for (int row = 0; row < 3; row++)
            {
                // Tiles sit on a 1-pixel offset of the 8-pixel grid, so column 2, row 0 is cut
                // from x = 17, y = 1.
                nineSlice[column,row] = GFX.Game["objects/DorsaTra/scalableBreakerBox/nineSlice"].GetSubtexture(column * 8 + 1, row * 8 + 1, 8, 8, null);
            }
        }
        PowerSymbol = GFX.Game["objects/DorsaTra/scalableBreakerBox/powerSymbol"];

        Handle = GFX.Game["objects/DorsaTra/scalableBreakerBox/handle"];
            
    }

    public override void Render()
    {
        Vector2 position = Position;
        // Truncating division means a 20-pixel width gives 2 columns, and the right edge tiles at
        // Width − 8 = 12 then overlap the 8-pixel column.
        int columns = (int)(Width / 8f);
        int rows = (int)(Height / 8f);
        // The two overlapping rectangles form a 1-pixel black outline around the box with its four
        // corner pixels left open.
        Draw.Rect(X + 1f, Y - 1f, Width - 2f, Height + 2f, Color.Black);
        Draw.Rect(X - 1f, Y + 1f, Width + 2f, Height - 2f, Color.Black);
        
        // Interior tiles run up to Width − 8; the edge and corner tiles drawn afterwards cover the
        // outer ring.
        for (int x = 1; x < columns; x++)
        {
            for (int y = 1; y < rows; y++)
            {
                nineSlice[1, 1].Draw(position + new Vector2(x, y) * 8f);
            }
        }
        for (int i = 1; i < columns; i++)
        {
            nineSlice[1,0].Draw(position + new Vector2(i * 8, 0f));
            nineSlice[1,2].Draw(position + new Vector2(i * 8, Height - 8f));
        }
        for (int row = 1; row < rows; row++)
        {
            nineSlice[0,1].Draw(position + new Vector2(0f, row * 8));
            nineSlice[2,1].Draw(position + new Vector2(Width - 8f, row * 8));
        }
        // Corners are drawn last so they sit over the ends of the edge runs.
        nineSlice[0, 0].Draw(position + new Vector2(0f, 0f));
        nineSlice[2, 0].Draw(position + new Vector2(Width - 8f, 0f));
        nineSlice[0, 2].Draw(position + new Vector2(0f, Height - 8f));
        nineSlice[2, 2].Draw(position + new Vector2(Width - 8f, Height - 8f));
        // The 24-pixel minimum matches three tiles, leaving a middle column between the side
        // frames for the symbols.
        if (PowerSymbol != null && Width >= 24f && Height >= 24f)
        {
            PowerSymbol.Draw(CenterLeft + new Vector2(4f, -9f));
        }
        if (Handle != null && Width >= 24f && Height >= 24f)
        {
            Handle.Draw(CenterRight + new Vector2(-9f, -6f));
        }
    }
}
