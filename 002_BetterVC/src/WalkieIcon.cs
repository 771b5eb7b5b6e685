/*
 * Runs through Tick, which pairs each HUD item slot icon with whatever the local player holds in
 * that slot and hands both to Refresh. Refresh works out the game's sprite behind the icon, then
 * asks LitIcon for a lit copy when a powered walkie's own icon is shown. LitIcon builds each copy
 * once: Build copies the sprite's pixels out of its texture, Paint blends the screen image from
 * Patch over them, and a new sprite is made. The two dictionaries and the screen texture are
 * static, so they are shared by every slot and every call.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;

namespace BetterVC;

// While a walkie-talkie in one of the local player's HUD item slots is switched on, that slot's
// icon is swapped for a copy with a lit screen painted on. Lit copies are built once per game icon
// and cached. OriginalOf maps each copy back to the game's sprite, so the slot gets the game's
// icon back when the walkie is off.
internal static class WalkieIcon
{
    /// <summary>
    /// Maps a game sprite to its lit copy. A null value records a build that failed, so it is not
    /// tried again on every tick.
    /// </summary>
    private static readonly Dictionary<Sprite, Sprite> LitOf = new();
    /// <summary>
    /// Reverse of LitOf. It lets Refresh recognise a lit copy that is already on screen and recover
    /// the game's sprite behind it.
    /// </summary>
    private static readonly Dictionary<Sprite, Sprite> OriginalOf = new();
    private static Texture2D patch;
    /// <summary>
    /// Set when the screen image cannot be decoded, so the decode and its warning happen only once.
    /// </summary>
    private static bool patchFailed;

    // Refreshes every item slot icon and the item-only slot icon against what the local player holds.
    internal static void Tick()
    {
        var hud = HUDManager.Instance;
        if (hud == null) return;

        // When there is no local player, every slot is refreshed with a null item, which puts the
        // game's icons back.
        var local = Routing.GetLocal();

        if (hud.itemSlotIcons != null)
            for (int i = 0; i < hud.itemSlotIcons.Length; i++)
            {
                // The HUD may have more slot icons than the player has item slots. The extra icons
                // get a null item and so show the game's sprite.
                var item = local != null && local.ItemSlots != null && i < local.ItemSlots.Length
                    ? local.ItemSlots[i] : null;
                Refresh(hud.itemSlotIcons[i], item);
            }

        Refresh(hud.itemOnlySlotIcon, local != null ? local.ItemOnlySlot : null);
    }

    private static void Refresh(Image icon, GrabbableObject item)
    {
        if (icon == null) return;
        var sprite = icon.sprite;
        if (sprite == null) return;

        // If the slot already shows a lit copy, this resolves to the game sprite it was made from.
        // Any other sprite is taken to be the game's own.
        var game = OriginalOf.TryGetValue(sprite, out var orig) && orig != null ? orig : sprite;
        var wanted = game;
        // A slot is lit only when its icon is this walkie's own item icon, so a slot showing some
        // other sprite is left alone.
        if (item is WalkieTalkie walkie && walkie.isBeingUsed
            && walkie.itemProperties != null && walkie.itemProperties.itemIcon == game)
            wanted = LitIcon(game) ?? game;

        // Assigning only on a change avoids writing the same sprite to the Image on every tick.
        if (wanted != sprite) icon.sprite = wanted;
    }

    private static Sprite LitIcon(Sprite game)
    {
        // This also returns true for a cached null, so a failed build is not retried.
        if (LitOf.TryGetValue(game, out var lit)) return lit;

        try { lit = Build(game); }
        catch (Exception e) { Plugin.Logger.LogWarning($"[hud] could not make the lit walkie icon: {e.Message}"); }

        // The result is cached even when it is null.
        LitOf[game] = lit;
        if (lit != null) OriginalOf[lit] = game;
        return lit;
    }

    private static Sprite Build(Sprite game)
    {
        // Without the screen image there is nothing to paint, so no copy is made.
        var panel = Patch();
        if (panel == null) return null;

        // Rotated packing is not handled.
        if (game.packingRotation != SpritePackingRotation.None) return null;

        var source = game.texture;
        var mesh = game.rect;         // the sprite's full rect
        var uv = game.textureRect;    // the trimmed rect in the source texture
        var trim = game.textureRectOffset;
        // Example: rect 64x64, textureRect 50x40 and trim offset (7,12) give a 64x64 canvas with a
        // 50x40 block copied in at (7,12).
        int width = Mathf.RoundToInt(mesh.width), height = Mathf.RoundToInt(mesh.height);
        int innerW = Mathf.RoundToInt(uv.width), innerH = Mathf.RoundToInt(uv.height);
        if (width < 16 || height < 16 || innerW < 1 || innerH < 1) return null;

        // Read the sprite's pixels out of the source texture by blitting its region into a render texture.
        var inner = new Texture2D(innerW, innerH, TextureFormat.RGBA32, false);
        // The render texture is read and written as sRGB, so colours come back as they are stored.
        var rt = RenderTexture.GetTemporary(innerW, innerH, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var previous = RenderTexture.active;
        Color32[] innerPixels;
        try
        {
            // Scale and offset are in UV units. A region 64 pixels wide at x 128 of a 512-wide
            // texture gives a scale of 0.125 and an offset of 0.25.
            Graphics.Blit(source, rt,
                new Vector2(uv.width / source.width, uv.height / source.height),
                new Vector2(uv.x / source.width, uv.y / source.height));
            // ReadPixels reads from the active render texture. The previous one is restored in the
            // finally block, even if the read throws.
            RenderTexture.active = rt;
            inner.ReadPixels(new Rect(0, 0, innerW, innerH), 0, 0);
            innerPixels = inner.GetPixels32();
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            // The readback texture is only needed until GetPixels32 has copied its pixels.
            UnityEngine.Object.Destroy(inner);
        }

        // Onto a canvas the size of the sprite's full rect, at its trim offset.
        var pixels = new Color32[width * height];
        // Pixels that fall outside the canvas are skipped. Canvas pixels that are never written
        // keep the default value, all zeros, which is transparent.
        int ox = Mathf.RoundToInt(trim.x), oy = Mathf.RoundToInt(trim.y);
        for (int y = 0; y < innerH; y++)
        {
            int cy = y + oy;
            if (cy < 0 || cy >= height) continue;
            for (int x = 0; x < innerW; x++)
            {
                int cx = x + ox;
                if (cx < 0 || cx >= width) continue;
                // Both arrays are row-major from the bottom-left, which matches how Unity stores
                // texture pixels.
                pixels[cy * width + cx] = innerPixels[y * innerW + x];
            }
        }

        Paint(pixels, width, height, panel);

        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        texture.SetPixels32(pixels);
        // No mipmaps are generated. The CPU-side copy is released, so this texture cannot be read
        // back afterwards.
        texture.Apply(false, true);
        texture.name = "BetterVC lit walkie icon";
        texture.filterMode = source.filterMode;
        texture.wrapMode = TextureWrapMode.Clamp;

        // The pivot is given in pixels, but Sprite.Create wants a fraction of the rect. A pivot of
        // (32,32) on a 64x64 rect gives (0.5,0.5).
        var pivot = new Vector2(game.pivot.x / mesh.width, game.pivot.y / mesh.height);
        var sprite = Sprite.Create(texture, new Rect(0, 0, width, height), pivot, game.pixelsPerUnit, 0,
            SpriteMeshType.FullRect);
        sprite.name = "BetterVC lit walkie icon";
        return sprite;
    }

    // Blends the screen image over the part of the icon that, with the icon scaled to 256 units
    // square, is 46 x 32 units in size, 116 units from the left and 115 units from the top.
    private static void Paint(Color32[] pixels, int width, int height, Texture2D screen)
    {
        for (int y = 0; y < height; y++)
        {
            // Row y counts from the bottom, so it is flipped to count from the top. With height 64
            // and y 34: (1 − 34.5/64) × 256 = 118, and 118 − 115 = 3, which is inside the band.
            float spriteY = (1f - ((y + 0.5f) / height)) * 256f - 115f;
            if (spriteY < 0f || spriteY >= 32f) continue;
            for (int x = 0; x < width; x++)
            {
                // With width 64 and x 30: 30.5/64 × 256 = 122, and 122 − 116 = 6, which is inside
                // the 46-unit span.
                float spriteX = ((x + 0.5f) / width) * 256f - 116f;
                if (spriteX < 0f || spriteX >= 46f) continue;
                // The vertical coordinate is flipped back, because texture coordinates rise from
                // the bottom.
                var src = screen.GetPixelBilinear(spriteX / 46f, 1f - (spriteY / 32f));
                // Fully transparent screen pixels leave the icon pixel unchanged.
                if (src.a <= 0f) continue;

                var dst = pixels[y * width + x];
                float a = src.a;
                // This is a plain source-over blend, with the float source colour scaled to bytes.
                // The alpha takes the larger of the two values, so the icon never becomes more
                // transparent.
                pixels[y * width + x] = new Color32(
                    (byte)Mathf.Clamp(Mathf.RoundToInt(src.r * 255f * a + dst.r * (1f - a)), 0, 255),
                    (byte)Mathf.Clamp(Mathf.RoundToInt(src.g * 255f * a + dst.g * (1f - a)), 0, 255),
                    (byte)Mathf.Clamp(Mathf.RoundToInt(src.b * 255f * a + dst.b * (1f - a)), 0, 255),
                    (byte)Mathf.Max(dst.a, Mathf.RoundToInt(a * 255f)));
            }
        }
    }

    // The lit screen image, embedded as a PNG.
    private static Texture2D Patch()
    {
        // A decoded image is reused on every later call.
        if (patch != null) return patch;
        if (patchFailed) return null;

        // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the decoded
        // image.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(texture, System.Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAC4AAAAgCAYAAABts0pHAAAMDklEQVR42rWYWWxd13WGv7X3Ge5EShQniaIGayhsUZHlQVI8xLIDuC0SoEkHqgWaoHBaBO5Dh9QoYBQoSBZoixYo/BDAgBGkQYL2RUyCGi1qo0XiMbZlG47tkLJkS5YoiRLFQeS9HO65Z9irD+dekpIt103h83IPNg65/r2Gf/1rCZ/dIwAoKMrw8LAAnBw4mZ8zyL7xcVn9+kHgeRgYGNBRRgHYN75Ph4eHdXR01ACMj4/ryMiIW/vnnwaEwuDooBlkkPGWwaaxJiBtGRsZGdEc8mftlZs8qioAIvJ/BjE0NGTO7yRor10LAj8okFLOjC2JpWyQEo42Na5dhDZVace5NhHTpmg7aBvOtYtny1mSSpZkE2KoN6LGU089/tTrqireJ96qCXjHjh2Fg189WNhxy4671KWdxWKlzYlr00zaxUhFVdtB2hHaVF0bIqVFXSl31SlpUCirSkF8AqMaWGvFWosYQURABBEQBEVRBVRRbfoqDBGRe8OCT22uuh84Mjw8/PHAh4aGzMjIiPvjv39klw0q3zNBsN0I5UIx7LaeRVWbRk0riVcNadOoOl17V11NHJc6zbJMcfmJSv6HgqzFX/M3aR0YUlW1asyHrTq5mccN4MJKxyMdPR0PLFWXAWhEsRMxuVsMqk5XjYkIoiKK5hkoKiJC7s/8QsYaXOYERbzAy8+MQVXJ0mwt0jaPhjoHqiRxouVK0auv6GSzjsR8LOxh8sr1zME0cZmqJihaLBeNCNYPPWtEvKAQeL7ne0Hge4J4oNZ61lor1ogYzZypRw1pNBqiWSrLCzVR57Cex9yVWWpz81w5N8nV85fJkgQAz/NYmJ5n7JV38MOAV595heeO/4TafJVisXCxBfHjPC4jMuKGvvcHhZXYHpg6P2n9gi+aqcxMzrDzth1cvTDDxq6NXD57ibBcoDZXpX93P8X2CqdeH6dtU4Ur56aIliMWq0vs2n8Lk2cu09XXycCR/fihx/iJMawRxBrKlTIdvZ2ogvUt87PzWN8yfXGasFKm0F6Sq5PT3H7P1ouQU6b5mPwWgI6dR/aMvz7ef27srF67MmdO/NerTF+conatxov/9hLVuSpn3j3DG8//nKkLV7HWIiLEjYTTb3+Ayxw923vZtncbST3hyoUptu3dhlhDXI9Jopj6YgSAH/oEhQDnHCLCcnWJ+ekF6kvLTJ69wOL8ktmyfTPXrs5fBhhlFHOT/GZ+ev5gsVIyC3M1d+qNU/Ru38wDv3mU02+dBmM4N36WPXffxuJsjbSRUGwroaoUykUWZxe59e5beffld6leq9GIInb8Sj+zl2fxfJ84iunp72H/ffvp6e+hs7czN2zyi/fv7qe7r4tye5n7v3S/Hv7iXWKtH8dLK9OtXnFTOpw6d+FwFsds2NSuYuDMO2dYri7jBx53fOFzzEzPs7Gjwl0P3o7ve2SZI00cm3f0srFrA5WOdu750ueptFewvke5rUwcJzSiBn7os/++A6CwxRrUKVmWeztLUzZt7qK7v5cWs2RZRtxIFjKbzQKMDI/oRxuQ5pT62JOP/WxhtnqvtTbr6uuyS9UlvMDH8z2stWSq4Bye75MmKVmSooDnewTFkDTJ8EMf5xxZ5ohXGhhZo01WGTJnIVmHRF3OQNW5BdLMud7+XhM3GmP/9Og/Hmj2lhvosAn6W9/51iZNzG2927eQxqmJ6jFBoYC1hswpURyjmaO+EuHSlM7udhQw1rBSW+QXJ8aJliNWFldYXljCepbDDx9iY9cGWrjXaPujvjPW4FzG2Ku/QBHt3daLqF4VEW31mOuAD44OmlFGM5va24zvdUTLUU7GCl7gcerNcV5++mckcUKj3kAzx5ZdW/ni7z1MZ08HoCRxwrP//O+oyxGW20u0bWzn5GtFjv72g9SXI4wxN5cZTgnLIS/86KesLNWZnZzRqXOT9O3aeqnJKPIROtw3vk8AnJO7w8AnTdOs9Y06pbKxjSSKMUbY1L2RYluJ2ctz1Gbm6e3vIVqus7FnE1//q69RnanR3tnOhQ8u8tKPX+To4EPNNJH/VT2pc5x59wx3HD3IubGzeL7FWHOxqRA/CnxgYKAVyMN6vWYhiRP6dvbxjb/5QxChVCnw3b/+LkkjZufATuIoRowQ12M279hK367teIHPf/7gWSobKuy4dSdxlGDMJwMXEdIkoVAqcPL19+ja0kXnli4ay/HF9d9dB/zYsWPZ4OCgFcPtLk1XqbFVUM6B54cUSiHvv3WSqYkpHv79hwkLISuLdfwwwAs8NHN4oc/UuSvMXZrhni/fgx/6JHHyiWmypkqFrzz6WySNhMrGiljPJ46iS+vls3ejsNp+dHs/sCdNMkRFnHMEpRAjwsriMvXFOvVSwPn3L2I8w54Du0mTDOsJM1OznDoxzuK1Ko16gkM5cPQO9h0eII3TXJh9ikdVCQoBhVJB0zQ1Gilisivk3ed6jw+0JhOPA0EQho2o4QATlAt8OH6Od557k4mT52nUGwDc8rnd/M6f/S6lSpm4HjHxwSX++1+eZfFaLQ+5EfbetZcHvnof5UqFJE5Wi2+9MLsuTZrRUOdQp6RZijFGnHP1JPFmAI4fP+5EZA34eKswM3PIeAbAGSPmvdfGODv2IVc+vExHTwd+IaB3Ww93PnQnG3s6CUKfl59+gbeef5tf+9qvExZDjDW0dW6go3tD3t6TDBHBD3zE5KpPVUmTdJXDNctoRA1ACYsFmnWsxhpR1VkvTebWS931OZ4rQuGQyxzGGEnimP/4ztMMfH4/f/LEnxNHcd6APEsSJyRxiuAYP3GS+uIy2/ZupVApk6UZqpprkaaytp7l1Jsnqc0u0NG7CeccXX3ddG3t5sSzr9G/ZxvvvPxzdu/fza2HBoiWI8SIGmtI02zmiceeqNOaN1rFB8jIyIj75lPfLAH7kzghKIXy/luncU7Zc3BvszgdcSNmZWmFJE4ICwFXL80wc2mGe758L5s2d6LOYYyQpdnqlCMCaZrx/lunWVmpM31pmolTE3T1ddOIGkyenWTsxHtUZ6oYz5AlSR4FBWMMApcBBo8PmusEVUsRtqfte8RInzolWYnMiz96gb5dfQwc2Ucax2iWYa2sMoOxhndfGaN7azfWWp7/4XP89PhPePuld/B8f3XysZ5lpbqEsT7g4ZdKhKUiWZrRWInYvHMLtx26lb5b+pi+OEN1rorxbM4v+Q0m1/eZ9aliAKdi7giCwCCavvfGmBdUCmzo3MAP/vb7NOoNlqpL3P+VL3DnQ3cT1RvEUUKWZIjAcz98bjXnwlLIlp1b6NnaQxInqFO8wOe+37g/j4g1hMWQJE4plEocevgwgrBtTz8KZEmKy1zejASncOFG5vGulyocFmNIkgYbejvp7Oti4vQFFCi1lWjv3kSSpKAOEIyBO48e5HxfF/f3dBAUAjzfo1IJKbWVSdMUMYJzjkK5SLHSZBLN005b86pTFCVrZKuKsDk2O88aD5i62dJGEPQvnvzL14JCeCSJGhnG2Pm5KmExbBakh+dbLEoap7SS0HgWL/Cb82HOwc4pLstuoGZtCUHV3KCubWyuF3oiYqxnxQ8DlmpLp+Jo5VeffOzJS+s3D14L9OPffrwzJtub5RRl1Dk6uztWVwWqisYJCWiuu1QRyNJM84usAWjyswiCioogxhjTKlYRYxCRvP3L2oSvTpuyoUGapOeiOJ14//TU15/99r9e6lnsMa0tFoDXUoRJmNxeCkubVpbrTXeiWd72W9HLTTZpwhrJp/hV5mjtSVj1fGt6z9IUVW24TFdQqYEugdZUmRNkXkQWBJ0RK3PRclRNkuTCM08+88bExETUWkyJiLsxVQRV/vTv/qgnK5eOVzo7HrBOMWKaC5rmjsQ50iTFOZcCEVATchBOmReYA62ick0N0+LcAsICymwqac3P/EVfolpYWVoeeeT7jU+zovukTZqs+1Ug/MY/PHqsYP2Kb81eFZkqVIrzWRJXtaFzzrp5g1kyYmpa18UjOy5Ex46NZr/M7k9V5djoMfOR5WdTSI0eG3WfdDm54f2XWVTK0NCQnBw4Ket5tiWTRxll3/g+BRgeHtZ1+uT/tRS9Ua7J0aEh++ANm9iPBbA2e32mW9mbPf8DZiEmUXxco1AAAAAASUVORK5CYII=")))
        {
            // Recording the failure means Build returns null from then on, without decoding again.
            patchFailed = true;
            Plugin.Logger.LogWarning("[hud] could not read the lit walkie screen image");
            return null;
        }
        texture.filterMode = FilterMode.Bilinear;
        // Clamping stops bilinear samples at the edge of the screen image from wrapping around to
        // the opposite side.
        texture.wrapMode = TextureWrapMode.Clamp;
        patch = texture;
        return patch;
    }
}
