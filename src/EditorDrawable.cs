/*
 * Paints a piano-roll editor for the EditorModel in Source onto a graphics canvas: key rows and a
 * bar/beat grid, the notes of every part, analysis warnings, previews of notes being inserted,
 * moved or resized, and a range-selection rectangle. Draw runs the layers in a fixed order, so
 * later layers paint over earlier ones. X is tick × PixsOfTick, and Y comes from KeyToY with
 * PixsOfNoteHeight per key. Each Draw also replaces HitTest with a fresh EditorHitTest, filled as
 * notes are laid out, so point queries match the most recent frame. Most shapes are skipped when
 * they miss dirtyRect, but text labels are drawn regardless.
 */
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Graphics.Text;

namespace Solrivik;

public class EditorDrawable : IDrawable
{
    /// <summary>
    /// Horizontal scale in pixels per tick. At 0.17, a note of 480 ticks is 81.6 pixels wide.
    /// </summary>
    public float PixsOfTick { get; set; } = 0.17f;
    /// <summary>
    /// Height in pixels of one key row. Every Y position and note height is derived from it through
    /// KeyToY.
    /// </summary>
    public float PixsOfNoteHeight { get; set; } = 8;

    public EditorModel? Source { get; set; } = null;

    /// <summary>
    /// Replaced on each Draw, so its rectangles describe what the last draw laid out.
    /// </summary>
    public EditorHitTest HitTest { get; private set; } = new();

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        // A new list per frame means rectangles from an earlier layout can no longer be hit.
        // RenderPart adds entries in drawing order.
        HitTest = new();

        // The call order sets stacking: background and grid first, then notes and analysis marks,
        // then edit previews, with the range rectangle on top.
        RenderBackground(canvas, dirtyRect);
        RenderChordSuggestions(canvas, dirtyRect);
        RenderNotes(canvas, dirtyRect);
        RenderRulers(canvas, dirtyRect);
        RenderDissonants(canvas, dirtyRect);
        RenderChromaticNotes(canvas, dirtyRect);
        RenderAvoidNotes(canvas, dirtyRect);
        RenderConsecutiveHiddenNotes(canvas, dirtyRect);
        RenderInsertingNote(canvas, dirtyRect);
        RenderMovingNotes(canvas, dirtyRect);
        RenderResizingNote(canvas, dirtyRect);
        RenderRangeSelection(canvas, dirtyRect);
    }

    private void RenderBackground(ICanvas canvas, RectF dirtyRect)
    {
        // 表示用に描画するノート長合計を求める
        int EntireLength = 0;
        // The total length comes from the first part only. It sets the width of the key rows and
        // where the beat and bar lines stop.
        foreach (var note in Source.Score.Parts.First().Notes)
        {
            EntireLength += note.Length;
        }

        float width = PixsOfTick * EntireLength;
        float height = Pitch.NumKeys * PixsOfNoteHeight;

        // 背景色を塗りつぶす
        canvas.StrokeColor = Colors.Black;
        canvas.StrokeSize = 1;

        // Rows are coloured by Pitch.IsSharp, so sharp keys get the darker fill.
        for (int key = 0; key < Pitch.NumKeys; key++)
        {
            var bounds = new RectF(0, KeyToY(key, PixsOfNoteHeight), width, PixsOfNoteHeight);
            if (bounds.IntersectsWith(dirtyRect))
            {
                canvas.FillColor = Pitch.IsSharp(key) ? Colors.LightGray : Colors.WhiteSmoke;
                canvas.FillRectangle(bounds);
            }
        }

        // 横線
        for (int key = 0; key < Pitch.NumKeys; key++)
        {
            // The -0.5 offset centres the one-pixel line on the boundary between rows.
            var linePosY = KeyToY(key, PixsOfNoteHeight) - 0.5f;
            var bounds = new RectF(0, linePosY, width, 1);
            if (bounds.IntersectsWith(dirtyRect))
            {
                canvas.StrokeColor = Colors.Gray;
                canvas.DrawLine(0, linePosY, width, linePosY);
            }
        }

        // Cごとの横線
        for (int c = 0; c < 9; c++)
        {
            // Adding one row height moves from the top of key c × NumKeysInOctave to its lower
            // edge, where the black line is drawn. The loop draws nine such lines, for c = 0 to 8.
            var linePosY = KeyToY(c * Pitch.NumKeysInOctave, PixsOfNoteHeight) + PixsOfNoteHeight - 0.5f;
            var bounds = new RectF(0, linePosY, width, 1);
            if (bounds.IntersectsWith(dirtyRect))
            {
                canvas.StrokeColor = Colors.Black;
                canvas.DrawLine(0, linePosY, width, linePosY);
            }
        }

        // 縦線
        Beat beat = null;
        // tick jumps from bar start to bar start, and Beats is looked up by those bar-start ticks.
        for (int tick = 0; tick < EntireLength;)
        {
            if (Source.Score.Beats.TryGetValue(tick, out var nextBeat))
            {
                beat = nextBeat;
            }

            // 小節中の拍数に合わせて拍線を引く
            int beatTick = beat.ToBarSizeInTick() / (int)beat.Numerator;
            for (int numerator = 0; numerator < (int)beat.Numerator; numerator++)
            {
                float linePosX = (tick + (beatTick * numerator)) * PixsOfTick - 0.5f;

                var bounds = new RectF(linePosX, 0, 1, height);
                if (bounds.IntersectsWith(dirtyRect))
                {
                    canvas.StrokeColor = Colors.Gray;
                    canvas.DrawLine(linePosX, 0, linePosX, height);
                }
            }

            tick += beat.ToBarSizeInTick();
        }

        // 小節線
        for (int localTick = 0; localTick < EntireLength;)
        {
            if (Source.Score.Beats.TryGetValue(localTick, out var nextBeat))
            {
                beat = nextBeat;
            }

            float linePosX = localTick * PixsOfTick - 0.5f;

            var bounds = new RectF(linePosX, 0, 1, height);
            if (bounds.IntersectsWith(dirtyRect))
            {
                canvas.StrokeColor = Colors.Black;
                canvas.DrawLine(linePosX, 0, linePosX, height);
            }

            localTick += beat.ToBarSizeInTick();
        }
    }

    /// <summary>
    /// Flips the key axis so higher keys sit higher on screen: the top edge of key k is (NumKeys -
    /// k - 1) rows down. With rows of 8 pixels, key NumKeys - 1 gets Y 0 and key 0 gets (NumKeys -
    /// 1) × 8.
    /// </summary>
    private static float KeyToY(int key, float pixsNoteHeight)
    {
        return (Pitch.NumKeys - key) * pixsNoteHeight - pixsNoteHeight;
    }

    private void RenderChordSuggestions(ICanvas canvas, RectF dirtyRect)
    {
        // Maps each key to one bar colour and one joined label, so several suggestions on the same
        // key share a single bar.
        var chords = new Dictionary<int, (Color color, string)>();
        foreach (var node in Source.ChordSuggestion.Nodes)
        {
            // For a repeated key, the colour follows the latest node. Its name is appended after a
            // comma only if the existing text does not already contain it; Contains is a substring
            // test.
            if (chords.ContainsKey(node.Key))
            {
                var color = node.IsFavorite 
                    ? new Color(200, 30, 5, 180) 
                    : new Color(5, 30, 200, 180);
                var text = (!chords[node.Key].Item2.Contains(node.Name)) 
                    ? $"{chords[node.Key].Item2}, {node.Name}" 
                    : chords[node.Key].Item2;
                chords[node.Key] = (color, text);
            }
            else
            {
                var color = node.IsFavorite 
                    ? new Color(200, 30, 5, 180) 
                    : new Color(5, 30, 200, 180);
                var text = node.Name;
                chords.Add(node.Key, (color, text));
            }
        }

        // 表示用X座標
        float posX = Source.ChordSuggestion.Start * PixsOfTick + 1;

        // 表示用の幅と高さ
        float width = Source.ChordSuggestion.Length * PixsOfTick - 3;
        float height = PixsOfNoteHeight - 5;

        foreach (var kvp in chords)
        {
            // 表示用Y座標
            float posY = KeyToY(kvp.Key, PixsOfNoteHeight) + 2;

            var bounds = new RectF(posX, posY, width, height);
            if (bounds.IntersectsWith(dirtyRect))
            {
                canvas.FillColor = kvp.Value.color;
                canvas.FillRectangle(bounds);
            }

            // テキスト表示
            canvas.Font = new Font("MS UI Gothic");
            canvas.FontSize = 10;
            canvas.FontColor = kvp.Value.color;
            canvas.DrawString(kvp.Value.Item2, posX + width + 4, posY + 5, HorizontalAlignment.Left);
        }
    }

    /// <summary>
    /// Four passes run: unselected notes of the inactive parts, then of the active part, then the
    /// selected notes in the same way. Selected notes paint over unselected ones, and the active
    /// part over the others. Since hit entries follow this order and TestsNoteHit scans backwards,
    /// the same order decides which overlapping note a point query returns.
    /// </summary>
    private void RenderNotes(ICanvas canvas, RectF dirtyRect)
    {
        // 非アクティブを先に、アクティブを後に描画する

        for (int partIndex = 0; partIndex < Source.Score.Parts.Count; partIndex++)
        {
            if (partIndex != Source.ActivePart)
            {
                RenderPart(Source.Score.Parts[partIndex], partIndex, false, canvas, dirtyRect);
            }
        }

        RenderPart(Source.Score.Parts[Source.ActivePart], Source.ActivePart, false, canvas, dirtyRect);

        for (int partIndex = 0; partIndex < Source.Score.Parts.Count; partIndex++)
        {
            if (partIndex != Source.ActivePart)
            {
                RenderPart(Source.Score.Parts[partIndex], partIndex, true, canvas, dirtyRect);
            }
        }

        RenderPart(Source.Score.Parts[Source.ActivePart], Source.ActivePart, true, canvas, dirtyRect);
    }

    private void RenderPart(Part part, int partIndex, bool selection, ICanvas canvas, RectF dirtyRect)
    {
        // Invisible parts are neither painted nor added to the hit list, so their notes cannot be
        // hit.
        if (part.Invisible)
            return;

        // A vertical gradient over each note's bounds. Selected notes run from amber to dark
        // brown. Other notes run from the part colour to a third of each channel, both at alpha
        // 200.
        var noteColor = new LinearGradientPaint
        {
            StartColor = selection ? new Color(255, 200, 0, 255) : new Color((int)part.Color.R, (int)part.Color.G, (int)part.Color.B, 200),
            EndColor = selection ? new Color(100, 70, 0, 255) : new Color(part.Color.R / 3, part.Color.G / 3, part.Color.B / 3, 200),
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };

        // 音符の描画
        int volume = -1;

        // posTick adds the length of every note, including rests and skipped notes, so each note
        // starts at the sum of all lengths before it.
        for (int noteIndex = 0, posTick = 0; noteIndex < part.Notes.Count; noteIndex++)
        {
            // Rests and notes being edited are skipped, and each pass draws only the notes whose
            // Selected flag matches it.
            if (!part.Notes[noteIndex].IsRest && !part.Notes[noteIndex].Editing && part.Notes[noteIndex].Selected == selection)
            {
                // 表示用のx座標
                float posX = posTick * PixsOfTick;

                // 表示用のy座標
                float posY = KeyToY(part.Notes[noteIndex].Key, PixsOfNoteHeight);

                // 表示用の幅
                float width = part.Notes[noteIndex].Length * PixsOfTick;

                var bounds = new RectF(posX, posY, width, PixsOfNoteHeight);
                if (bounds.IntersectsWith(dirtyRect))
                {
                    canvas.SetFillPaint(noteColor, bounds);
                    canvas.FillRoundedRectangle(bounds, 4);
                }

                // 音量表示
                if (part.Notes[noteIndex].Volume != volume)
                {
                    volume = part.Notes[noteIndex].Volume;

                    canvas.Font = new Font("MS UI Gothic");
                    canvas.FontSize = 10;
                    canvas.FontColor = Colors.Black;
                    // The label sits below the note, two rows plus one pixel under its top edge.
                    canvas.DrawString(volume.ToString(),
                        posX,
                        posY + PixsOfNoteHeight * 2 + 1,
                        HorizontalAlignment.Left);
                }

                // ヒットテスト用の情報を追加
                HitTest.AddNoteRendering(new System.Windows.Rect(posX, posY, width, PixsOfNoteHeight), new Solrivik.NoteAndLocation
                {
                    Note = part.Notes[noteIndex],
                    Location = new Solrivik.Location
                    {
                        Part = partIndex,
                        Index = noteIndex
                    }
                });
            }

            // 音符の開始位置を進める
            posTick += part.Notes[noteIndex].Length;
        }
    }

    private void RenderRulers(ICanvas canvas, RectF dirtyRect)
    {
        // Ruler locations carry their own start tick, length and key, and each is drawn as a green
        // bar with the same insets as chord suggestions.
        foreach (var location in Source.RulerResult.Locations)
        {
            // 表示用のx座標
            float posX = location.Start * PixsOfTick;

            // 表示用のy座標
            float posY = KeyToY(location.Key, PixsOfNoteHeight);

            // 表示用の幅
            float width = location.Length * PixsOfTick;

            var bounds = new RectF(posX + 1, posY + 2, width - 3, PixsOfNoteHeight - 5);
            if (bounds.IntersectsWith(dirtyRect))
            {
                canvas.FillColor = new Color(10, 200, 10, 200);
                canvas.FillRectangle(bounds);
            }
        }
    }

    private void RenderDissonants(ICanvas canvas, RectF dirtyRect)
    {
        // Each dissonance marks two keys over one span. Each key gets an underline one row plus 2
        // pixels below its top edge, a short diagonal tick off the right end and a label.
        foreach (var location in Source.DissonantChords.Locations)
        {
            // 不協和音の描画開始x座標
            float startPosX = location.Start * PixsOfTick;
            
            // 表示用のy座標
            float posY1 = KeyToY(location.Key1, PixsOfNoteHeight) + PixsOfNoteHeight + 2;
            float posY2 = KeyToY(location.Key2, PixsOfNoteHeight) + PixsOfNoteHeight + 2;

            // 表示用の幅
            float width = location.Length * PixsOfTick;

            // 不協和音の描画終了x座標
            float endPosX = startPosX + width;

            // 警告を表示
            canvas.StrokeSize = 2;
            canvas.StrokeColor = Colors.DarkRed;

            canvas.FontSize = 12;
            canvas.FontColor = Colors.Black;
            canvas.Font = new Font("MS UI Gothic");

            // The extra 7 pixels of width and the height of 9 cover the diagonal tick, so a redraw
            // touching only the tick still repaints it.
            var bounds1 = new RectF(startPosX, posY1, endPosX - startPosX + 7, 9);
            if (bounds1.IntersectsWith(dirtyRect))
            {
                canvas.DrawLine(startPosX, posY1, endPosX, posY1);
                canvas.DrawLine(endPosX, posY1, endPosX + 7, posY1 + 9);
            }
            // The label is drawn even when the mark itself misses dirtyRect.
            canvas.DrawString(Resources.Get("Dissonant"), endPosX + 8, posY1+ 22, HorizontalAlignment.Left);

            var bounds2 = new RectF(startPosX, posY2, endPosX - startPosX + 7, 9);
            if (bounds2.IntersectsWith(dirtyRect))
            {
                canvas.DrawLine(startPosX, posY2, endPosX, posY2);
                canvas.DrawLine(endPosX, posY2, endPosX + 7, posY2 + 9);
            }
            canvas.DrawString(Resources.Get("Dissonant"), endPosX + 8, posY2 + 22, HorizontalAlignment.Left);
        }
    }

    private void RenderChromaticNotes(ICanvas canvas, RectF dirtyRect)
    {
        // With no chromatic locations, the walk over every note of every part is skipped.
        if (Source.ChromaticNotes.Locations.Count == 0)
            return;
        
        for (int i = 0; i < Source.Score.Parts.Count; i++)
        {
            // Chromatic locations give only a part and note index, so the start tick is rebuilt by
            // summing lengths, as in RenderPart.
            int position = 0;
            for (int j = 0; j < Source.Score.Parts[i].Notes.Count; j++)
            {
                if (Source.ChromaticNotes.Locations.Contains(new Solrivik.Location() { Part = i, Index = j }))
                {
                    // 警告マーク座標
                    float startPosX = position * PixsOfTick;

                    // 表示用のy座標
                    float posY1 = KeyToY(Source.Score.Parts[i].Notes[j].Key, PixsOfNoteHeight) + PixsOfNoteHeight + 2;

                    // 表示用の幅
                    float width = Source.Score.Parts[i].Notes[j].Length * PixsOfTick;

                    // 警告マーク終了x座標
                    float endPosX = startPosX + width;

                    // Unlike the dissonance marks, these bounds leave out the 7-pixel tick, so
                    // only the underline's span is tested against dirtyRect.
                    var bounds = new RectF(startPosX, posY1, width, 9);
                    if (bounds.IntersectsWith(dirtyRect))
                    {
                        canvas.StrokeSize = 2;
                        canvas.StrokeColor = Colors.DarkOrange;
                        canvas.DrawLine(startPosX, posY1, endPosX, posY1);
                        canvas.DrawLine(endPosX, posY1, endPosX + 7, posY1 + 9);
                    }

                    canvas.Font = new Font("MS UI Gothic");
                    canvas.FontSize = 12;
                    canvas.FontColor = Colors.Black;
                    canvas.DrawString(Resources.Get("OutOfScale"), endPosX + 8, posY1 + 22, HorizontalAlignment.Left);
                }

                position += Source.Score.Parts[i].Notes[j].Length;
            }
        }
    }

    private void RenderAvoidNotes(ICanvas canvas, RectF dirtyRect)
    {
        // Avoid-note locations carry their own start tick, key and length, so no walk over the
        // parts is needed.
        foreach (var note in Source.AvoidNotes.Locations)
        {
            // 警告マーク座標
            float startPosX = note.Start * PixsOfTick;

            // 表示用のy座標
            float posY1 = KeyToY(note.Key, PixsOfNoteHeight) + PixsOfNoteHeight + 2;

            // 表示用の幅
            float width = note.Length * PixsOfTick;

            // 警告マーク終了x座標
            float endPosX = startPosX + width;

            var bounds = new RectF(startPosX, posY1, width, 9);
            if (bounds.IntersectsWith(dirtyRect))
            {
                canvas.StrokeSize = 2;
                canvas.StrokeColor = Colors.DarkSalmon;
                canvas.DrawLine(startPosX, posY1, endPosX, posY1);
                canvas.DrawLine(endPosX, posY1, endPosX + 7, posY1 + 9);
            }

            canvas.Font = new Font("MS UI Gothic");
            canvas.FontSize = 12;
            canvas.FontColor = Colors.Black;
            canvas.DrawString(Resources.Get("AvoidNoteDetected"), endPosX + 8, posY1 + 22, HorizontalAlignment.Left);
        }
    }

    private void RenderConsecutiveHiddenNotes(ICanvas canvas, RectF dirtyRect)
    {
        // The four checks share one routine and differ only in the location set and the label
        // text.
        RenderConsecutiveHiddenNotes(Source.Consecutive8, Resources.Get("Consecutive8Detected"),
            canvas, dirtyRect);
        RenderConsecutiveHiddenNotes(Source.Consecutive5, Resources.Get("Consecutive5Detected"),
            canvas, dirtyRect);
        RenderConsecutiveHiddenNotes(Source.Hidden8, Resources.Get("Hidden8Detected"),
            canvas, dirtyRect);
        RenderConsecutiveHiddenNotes(Source.Hidden5, Resources.Get("Hidden5Detected"),
            canvas, dirtyRect);
    }

    /// <summary>
    /// Each location pairs two notes, each with its own start, length and key. Both get a magenta
    /// underline, a tick and the same name.
    /// </summary>
    private void RenderConsecutiveHiddenNotes(ConsecutiveHiddenNotes locations, string name, ICanvas canvas, RectF dirtyRect)
    {
        foreach (var location in locations.Locations)
        {
            // 警告マーク線の太さ
            canvas.StrokeSize = 2;
            canvas.StrokeColor = Colors.DarkMagenta;

            // 文字
            canvas.FontSize = 12;
            canvas.FontColor = Colors.Black;
            canvas.Font = new Font("MS UI Gothic");

            float startPosX1 = location.Start1 * PixsOfTick;
            float startPosX2 = location.Start2 * PixsOfTick;

            float posY1 = KeyToY(location.Key1, PixsOfNoteHeight) + PixsOfNoteHeight + 2;
            float posY2 = KeyToY(location.Key2, PixsOfNoteHeight) + PixsOfNoteHeight + 2;

            float width1 = location.Length1 * PixsOfTick;
            float width2 = location.Length2 * PixsOfTick;

            float endPosX1 = startPosX1 + width1;
            float endPosX2 = startPosX2 + width2;

            var bounds1 = new RectF(startPosX1, posY1, width1, 9);
            if (bounds1.IntersectsWith(dirtyRect))
            {
                canvas.DrawLine(startPosX1, posY1, endPosX1, posY1);
                canvas.DrawLine(endPosX1, posY1, endPosX1 + 7, posY1 + 9);
            }

            canvas.DrawString(name, endPosX1 + 8, posY1 + 22, HorizontalAlignment.Left);

            var bounds2 = new RectF(startPosX2, posY2, width2, 9);
            if (bounds2.IntersectsWith(dirtyRect))
            {
                canvas.DrawLine(startPosX2, posY2, endPosX2, posY2);
                canvas.DrawLine(endPosX2, posY2, endPosX2 + 7, posY2 + 9);
            }

            canvas.DrawString(name, endPosX2 + 8, posY2 + 22, HorizontalAlignment.Left);
        }
    }

    private void RenderInsertingNote(ICanvas canvas, RectF dirtyRect)
    {
        // 挿入候補を表示
        if (Source.InsertingNotePosition >= 0)
        {
            // 挿入候補のx座標
            float posX = Source.InsertingNotePosition * PixsOfTick;

            // 挿入候補のy座標取得
            float posY = KeyToY(Source.InsertingNoteKey, PixsOfNoteHeight);

            // 挿入候補の幅
            float width = Source.InsertingNoteLength * PixsOfTick;

            var bounds = new RectF(posX, posY, width, PixsOfNoteHeight);
            if (bounds.IntersectsWith(dirtyRect))
            {
                // Yellow to orange gradient. The move and resize previews use the same colours, so
                // every edit preview looks alike.
                var noteColor = new LinearGradientPaint
                {
                    StartColor = new Color(255, 225, 0, 255),
                    EndColor = new Color(255, 100, 0, 255),
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1)
                };

                canvas.SetFillPaint(noteColor, bounds);
                canvas.FillRoundedRectangle(bounds, 4);
            }
        }
    }

    private void RenderMovingNotes(ICanvas canvas, RectF dirtyRect)
    {
        // 移動候補を表示
        foreach (var part in Source.MovingParts)
        {
            foreach (var note in part)
            {
                // 移動候補のx座標
                float posX = note.StartPosition * PixsOfTick;

                // 移動候補のy座標取得
                float posY = KeyToY(note.Key, PixsOfNoteHeight);

                // 移動候補の幅
                float width = note.Length * PixsOfTick;

                var bounds = new RectF(posX, posY, width, PixsOfNoteHeight);
                if (bounds.IntersectsWith(dirtyRect))
                {
                    var noteColor = new LinearGradientPaint
                    {
                        StartColor = new Color(255, 225, 0, 255),
                        EndColor = new Color(255, 100, 0, 255),
                        StartPoint = new Point(0, 0),
                        EndPoint = new Point(0, 1)
                    };

                    canvas.SetFillPaint(noteColor, bounds);
                    canvas.FillRoundedRectangle(bounds, 4);
                }
            }
        }
    }

    private void RenderResizingNote(ICanvas canvas, RectF dirtyRect)
    {
        // リサイズ候補を表示
        if (Source.ResizingNotePosition >= 0)
        {
            // リサイズ候補のx座標
            float posX = Source.ResizingNotePosition * PixsOfTick;

            // リサイズ候補のy座標取得
            float posY = KeyToY(Source.ResizingNoteKey, PixsOfNoteHeight);

            // リサイズ候補の幅
            float width = Source.ResizingNoteLength * PixsOfTick;

            var bounds = new RectF(posX, posY, width, PixsOfNoteHeight);
            if (bounds.IntersectsWith(dirtyRect))
            {
                var noteColor = new LinearGradientPaint
                {
                    StartColor = new Color(255, 225, 0, 255),
                    EndColor = new Color(255, 100, 0, 255),
                    StartPoint = new Point(0, 0),
                    EndPoint = new Point(0, 1)
                };

                canvas.SetFillPaint(noteColor, bounds);
                canvas.FillRoundedRectangle(bounds, 4);
            }
        }
    }

    private void RenderRangeSelection(ICanvas canvas, RectF dirtyRect)
    {
        // Both corners are needed before any rectangle is shown.
        if (Source.RangeSelectionP1 == null || Source.RangeSelectionP2 == null)
            return;

        // The two corners are normalised, so dragging in any direction gives a positive size. P1
        // (50,40) and P2 (10,90) give x 10, y 40, width 40 and height 50.
        float posX = (float)Math.Min(Source.RangeSelectionP1.Value.X, Source.RangeSelectionP2.Value.X);
        float posY = (float)Math.Min(Source.RangeSelectionP1.Value.Y, Source.RangeSelectionP2.Value.Y);
        float width = (float)Math.Max(Source.RangeSelectionP1.Value.X, Source.RangeSelectionP2.Value.X) - posX;
        float height = (float)Math.Max(Source.RangeSelectionP1.Value.Y, Source.RangeSelectionP2.Value.Y) - posY;
        var mouseBounds = new RectF(posX, posY, width, height);
        // Only the outline is stroked, so the notes inside stay visible.
        if (mouseBounds.IntersectsWith(dirtyRect))
        {
            canvas.StrokeColor = new Color(255, 200, 0, 255);
            canvas.StrokeSize = 1;
            canvas.DrawRectangle(mouseBounds);
        }
    }
}
