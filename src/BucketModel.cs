/*
 * Represents each part's note list as a "bucket", one slot per tick, so notes can be addressed by
 * tick and then turned back into a note list. A slot holds null for a rest, or one shared one-tick
 * clone of the note covering it, and runs of the same slot value mark note boundaries. The other
 * helpers keep the parts of a Score aligned in length by padding with rests: to the longest part,
 * to whole bars, or by extra bars. They also map between ticks, bars, note indices and the notes
 * sounding at a cursor. Bar arithmetic walks from tick 0, switches to the Beat stored in
 * Score.Beats at each tick it reaches, and measures the score by its first part.
 */
using SkiaSharp;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace Solrivik;

public class BucketModel {
    /// <summary>
    /// A note of Length 3 adds the same clone three times, so BucketToPart can rebuild it as one
    /// note. Adjacent notes stay apart because each gets its own clone. Rests add null, so
    /// neighbouring rests become one run.
    /// </summary>
    public static List<Note> PartToBucket(List<Note> part){
        List<Note> bucket=new List<Note>();
        foreach(Note note in part){
            Note bucketNote=null;
            if(!note.IsRest){
                bucketNote=note.Clone();
                bucketNote.Length=1;
            }
            for(int i=0;i<note.Length;i++)bucket.Add(bucketNote);
        }
        return bucket;
    }
    public static List<Note> BucketToPart(List<Note> bucket){
        var part=new List<Note>();
        // The loop advances by each run's length, so i always lands on the start of a run.
        // Example: [A, A, null, null, B] yields A of length 2, a rest of 2 and B of 1.
        for(int i=0;i<bucket.Count;){
            int length=GetNoteEndPosition(bucket,i)-i+1;
            if(bucket[i]==null){
                // A null run becomes a fresh rest with Key -1 and Volume 0, the same shape as
                // every padding rest in this class.
                var note=new Note(){IsRest=true,Key=-1,Length=length,Volume=0,Selected=false,Editing=false};
                part.Add(note);
            }else{
                var note=bucket[i].Clone();
                note.Length=length;
                part.Add(note);
            }
            i+=length;
        }
        return part;
    }
    /// <summary>
    /// Two slots belong to the same run when == holds for them or both are null (a rest).
    /// </summary>
    public static bool IsSameNote(Note left,Note right){
        if(left==right)return true;
        if(left==null&&right==null)return true;
        return false;
    }
    /// <summary>
    /// Walks left from cursor while slots match bucket[cursor] and returns the first index of that
    /// run. Cursor must be a valid index.
    /// </summary>
    public static int GetNoteStartPosition(List<Note> bucket,int cursor){
        var start=cursor;
        for(;start>=0&&IsSameNote(bucket[start],bucket[cursor]);start--);
        return start+1;
    }
    /// <summary>
    /// Mirrors GetNoteStartPosition: walks right and returns the last index of the run containing
    /// cursor.
    /// </summary>
    public static int GetNoteEndPosition(List<Note> bucket,int cursor){
        var end=cursor;
        for(;end<bucket.Count&&IsSameNote(bucket[end],bucket[cursor]);end++);
        return end-1;
    }
    /// <summary>
    /// Pads each shorter part with one trailing rest of the missing length, so that all parts sum
    /// to the longest. Example: lengths 10 and 16 give the first part a 6-tick rest. Max throws if
    /// the Score has no parts.
    /// </summary>
    public static void CeilingPartsLengthToLongest(Score model){
        var lengths=new List<int>();
        foreach(var part in model.Parts){
            int length=0;
            foreach(var note in part.Notes)length+=note.Length;
            lengths.Add(length);
        }
        int maxLength=lengths.Max();
        // Each iteration touches only its own part's note list.
        Parallel.For(0,lengths.Count,i=>{
            if(lengths[i]<maxLength){
                var notes=model.Parts[i].Notes;
                notes.Add(new Note(){IsRest=true,Length=maxLength-lengths[i],Key=-1,Volume=0,Selected=false,Editing=false});
            }
        });
    }
    /// <summary>
    /// Extends all parts to a whole number of bars after equalizing them. Beats needs an entry at
    /// tick 0, or currentBeat is still null on the first pass.
    /// </summary>
    public static void CeilingPartsLengthToBarSize(Score model){
        CeilingPartsLengthToLongest(model);
        int total=0;
        int allTicks=CountTotalTicks(model.Parts.First());
        Beat currentBeat=null;
        for(int i=0;i<allTicks;){
            if(model.Beats.TryGetValue(i,out var beat))currentBeat=beat;
            // total becomes the overshoot of the bar that reaches or passes the end. Example with
            // 16-tick bars and 40 ticks: the bar starting at 32 ends at 48, so total is 8. With
            // exactly 32 ticks the bar at 16 ends on 32, total is 0, and a zero-length rest is
            // still appended.
            if(i+currentBeat.ToBarSizeInTick()>=allTicks)total=i+currentBeat.ToBarSizeInTick()-allTicks;
            i+=currentBeat.ToBarSizeInTick();
        }
        foreach(var part in model.Parts){
            var notes=part.Notes;
            notes.Add(new Note(){IsRest=true,Length=total,Key=-1,Volume=0,Selected=false,Editing=false});
        }
    }
    public static int CountTotalTicks(Part part){
        return part.Notes.Sum(n=>n.Length);
    }
    /// <summary>
    /// Reports whether any part has a non-rest slot in its final barSize ticks, using the bar size
    /// of the last Beats entry. Each part must be at least that long, or the start index is
    /// negative.
    /// </summary>
    public static bool ExistsFilledPart(Score model){
        int barSize=model.Beats.Last().Value.ToBarSizeInTick();
        var result=false;
        Parallel.ForEach(model.Parts,part=>{
            var bucket=PartToBucket(part.Notes);
            for(int i=bucket.Count-barSize;i<bucket.Count;i++){
                if(bucket[i]!=null){
                    result=true;
                    // Leaves only this part's lambda; other parts may still run, but result can
                    // only turn true.
                    return;
                }
            }
        });
        return result;
    }
    /// <summary>
    /// Adds bars rests, each one bar long by the last Beats entry, to the end of every part.
    /// </summary>
    public static void AppendBars(int bars,Score model){
        int barSize=model.Beats.Last().Value.ToBarSizeInTick();
        Parallel.ForEach(model.Parts,part=>{
            for(int i=0;i<bars;i++){
                var notes=part.Notes;
                notes.Add(new Note(){IsRest=true,Length=barSize,Key=-1,Volume=0,Selected=false,Editing=false});
            }
        });
    }
    public static List<NoteAndLocation> GetNotesOnCursor(EditorModel model){
        return GetNotesOn(model.Score,model.Cursor);
    }
    /// <summary>
    /// For each part, finds the first note whose running end exceeds cursor. Example: lengths 4 and
    /// 4 with cursor 4 pick index 1. A rest there, or a cursor past the end, adds nothing, so the
    /// list holds at most one entry per part, in part order.
    /// </summary>
    public static List<NoteAndLocation> GetNotesOn(Score model,int cursor){
        var notes=new List<NoteAndLocation>();
        for(int partCursor=0;partCursor<model.Parts.Count;partCursor++){
            int total=0;
            for(int noteCursor=0;noteCursor<model.Parts[partCursor].Notes.Count;noteCursor++){
                total+=model.Parts[partCursor].Notes[noteCursor].Length;
                if(total>cursor){
                    if(model.Parts[partCursor].Notes[noteCursor].IsRest)break;
                    lock(notes)notes.Add(new NoteAndLocation(){Note=model.Parts[partCursor].Notes[noteCursor],Location=new Location(){Part=partCursor,Index=noteCursor}});
                    break;
                }
            }
        }
        return notes;
    }
    /// <summary>
    /// Returns the start tick of the zero-based bar, or -1 when that bar would start at or after
    /// the first part's end. Like CeilingPartsLengthToBarSize, it needs a Beats entry at tick 0.
    /// </summary>
    public static int BarToTick(int bar,Score model){
        int allTicks=CountTotalTicks(model.Parts.First());
        Beat currentBeat=null;
        var currentTick=0;
        var currentBar=0;
        while(currentTick<allTicks){
            if(model.Beats.TryGetValue(currentTick,out var beat))currentBeat=beat;
            if(currentBar==bar)return currentTick;
            currentTick+=currentBeat.ToBarSizeInTick();
            currentBar++;
        }
        return -1;
    }
    /// <summary>
    /// Returns the zero-based bar whose span holds tick, or -1 for a negative tick or one at or
    /// past the end. Example: with 16-tick bars, tick 20 gives bar 1.
    /// </summary>
    public static int TickToBar(int tick,Score model){
        int allTicks=CountTotalTicks(model.Parts.First());
        Beat currentBeat=null;
        var currentTick=0;
        var currentBar=0;
        while(currentTick<allTicks){
            if(model.Beats.TryGetValue(currentTick,out var beat))currentBeat=beat;
            if(currentTick<=tick&&tick<currentTick+currentBeat.ToBarSizeInTick())return currentBar;
            currentTick+=currentBeat.ToBarSizeInTick();
            currentBar++;
        }
        return -1;
    }
    /// <summary>
    /// Returns the index of the note covering tick, by the same running-sum rule as GetNotesOn but
    /// counting rests too, or -1 past the end.
    /// </summary>
    public static int TickToNoteIndex(int tick,Part model){
        int total=0;
        for(int noteCursor=0;noteCursor<model.Notes.Count;noteCursor++){
            total+=model.Notes[noteCursor].Length;
            if(total>tick)return noteCursor;
        }
        return -1;
    }
}
