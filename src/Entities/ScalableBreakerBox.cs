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
    
    public MTexture[,] ninSlice = new MTexture[3, 3];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ScalableBreakerBox(EntityData e, Vector2 levelOffset) : base(e, levelOffset)
    {
        Collider.Width = (float)e.Width;
        Collider.Height = (float)e.Height;

        // j picks the column (x) and num3 the row (y), so [1,0] is the top edge and [0,1] the left
        // edge.
        for (int j = 0; j < 3; j++)
        {
            for (int num3 = 0; num3 < 3; num3++)
            {
                // Cells are 8x8 and start at 1, 9 and 17, so each sits inside a 1 px margin on the
                // sheet.
                ninSlice[j,num3] = GFX.Game["objects/DorsaTra/scalableBreakerBox/nineSlice"].GetSubtexture(j * 8 + 1, num3 * 8 + 1, 8, 8, null);
            }
        }
        PowerSymbol = GFX.Game["objects/DorsaTra/scalableBreakerBox/powerSymbol"];

        Handle = GFX.Game["objects/DorsaTra/scalableBreakerBox/handle"];
            
    }

    public override void Render()
    {
        Vector2 position = Position;
        // Whole 8 px tiles only. A width of 20 gives 2, so any remainder is left to the right and
        // bottom pieces drawn at Width - 8.
        int num = (int)(base.Width / 8f);
        int num2 = (int)(base.Height / 8f);
        // The two overlapping rectangles form a black outline 1 px outside the box with its corner
        // pixels left out.
        Draw.Rect(base.X + 1f, base.Y - 1f, base.Width - 2f, base.Height + 2f, Color.Black);
        Draw.Rect(base.X - 1f, base.Y + 1f, base.Width + 2f, base.Height - 2f, Color.Black);
        
        // The fill runs first, then edges, then corners, so later pieces cover any overlap.
        for (int x = 1; x < num - 1 + 1; x++)
        {
            for (int y = 1; y < num2 - 1 + 1; y++)
            {
                ninSlice[1, 1].Draw(position + new Vector2(x, y) * 8f);
            }
        }
        for (int i = 1; i < num - 1 + 1 ; i++)
        {
            ninSlice[1,0].Draw(position + new Vector2(i * 8, 0f));
            ninSlice[1,2].Draw(position + new Vector2(i * 8, base.Height - 8f));
        }
        for (int num3 = 1; num3 < num2 - 1 + 1; num3++)
        {
            ninSlice[0,1].Draw(position + new Vector2(0f, num3 * 8));
            ninSlice[2,1].Draw(position + new Vector2(base.Width - 8f, num3 * 8));
        }
        ninSlice[0, 0].Draw(position + new Vector2(0f, 0f));
        ninSlice[2, 0].Draw(position + new Vector2(base.Width - 8f, 0f));
        ninSlice[0, 2].Draw(position + new Vector2(0f, base.Height - 8f));
        ninSlice[2, 2].Draw(position + new Vector2(base.Width - 8f, base.Height - 8f));
        // The symbol and handle only appear once the box is at least three tiles wide and tall.
        if (PowerSymbol != null && base.Width >= 24f && base.Height >= 24f)
        {
            PowerSymbol.Draw(base.CenterLeft + new Vector2(4f, -9f));
        }
        if (Handle != null && base.Width >= 24f && base.Height >= 24f)
        {
            Handle.Draw(base.CenterRight + new Vector2(-9f, -6f));
        }
    }
}
