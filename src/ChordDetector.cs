/*
 * Names the chord sounding at the editor cursor. ExecuteAsync runs on the thread pool: it gathers
 * the cursor notes outside NoScale parts, picks a root with FindRoot, then tries the setting's
 * chords in the order GetChordsOrderedByPriority gives and takes the first that Matches. For that
 * chord it also looks for a basic two-distance chord. CreateResult then widens both matches to
 * doubled pitch classes and builds the names and per-note contents. A cancelled token makes each
 * stage return null, as does an on-chord rotation that finds no chord.
 */
using SkiaSharp;

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System;
using System.Threading;
namespace Solrivik;

public class ChordDetector {
    public static async Task<ChordDetectionResult> ExecuteAsync(EditorModel target,ChordSettingModel setting,int transposeToC,MenubarModel menubar,CancellationTokenSource token){
        return await Task.Run(()=>{
            // Keeps locations only; each later step reads the notes back through target.Score by
            // part and index.
            var notes=BucketModel.GetNotesOnCursor(target).Select(n=>n.Location).ToList();
            notes=notes.Where(n=>target.Score.Parts[n.Part].Type!=PartType.NoScale).ToList();
            if(token.IsCancellationRequested)return null;
            // With no pitched notes the result is a placeholder with no contents, so FindRoot
            // never gets an empty list.
            if(notes.Count==0)return new ChordDetectionResult(){Name="---",BaseName="---",Function=ChordFunction.Non};
            var root=FindRoot(target,notes);
            if(token.IsCancellationRequested)return null;
            var chords=GetChordsOrderedByPriority(setting);
            foreach(var chord in chords){
                if(token.IsCancellationRequested)return null;
                // The first chord in priority order that matches wins; later chords are not tried.
                if(Matches(chord,notes,root,target,out var chordMatch)){
                    Chord matchedBasicChord=null;
                    var basicMatchedNotes=new List<Location>();
                    var total=0;
                    // Among two-distance chords in setting order, tries the base and each
                    // inversion and keeps the match with the highest summed note Volume; ties keep
                    // the earlier one. The break stops after the first definition that matched
                    // anything, so later definitions are not compared.
                    foreach(var basicChord in setting.Chords.Where(c=>c.Base.Distances.Count==2)){
                        if(Matches(basicChord.Base,notes,root,target,out var basicChordMatch)){
                            var localTotal=0;
                            foreach(var note in basicChordMatch)localTotal+=target.Score.Parts[note.Part].Notes[note.Index].Volume;
                            if(localTotal>total){
                                total=localTotal;
                                matchedBasicChord=basicChord.Base;
                                basicMatchedNotes=basicChordMatch;
                            }
                        }
                        foreach(var inv in basicChord.Inversions){
                            if(Matches(inv,notes,root,target,out var invMatch)){
                                var localTotal=0;
                                foreach(var note in invMatch)localTotal+=target.Score.Parts[note.Part].Notes[note.Index].Volume;
                                if(localTotal>total){
                                    total=localTotal;
                                    matchedBasicChord=basicChord.Base;
                                    basicMatchedNotes=invMatch;
                                }
                            }
                        }
                        if(matchedBasicChord!=null)break;
                    }
                    return CreateResult(chord,chordMatch,matchedBasicChord,basicMatchedNotes,notes,root,target,transposeToC,chords,menubar,token);
                }
            }
            // When nothing matched, CreateResult still reports the root's function and the note
            // contents, with "---" as the name.
            return CreateResult(null,new List<Location>(),null,new List<Location>(),notes,root,target,transposeToC,null,menubar,token);
        });
    }
    /// <summary>
    /// Picks the lowest-keyed note among Root parts, falling back to the lowest key of all notes
    /// when no Root-part note is present. Example: key 60 in a Root part and 48 elsewhere chooses
    /// the 60 note. Of equal lowest keys, the first is kept.
    /// </summary>
    private static Location FindRoot(EditorModel target,List<Location> notes){
        int min=int.MaxValue;
        Location root=null;
        foreach(var note in notes){
            if(target.Score.Parts[note.Part].Type==PartType.Root){
                if(target.Score.Parts[note.Part].Notes[note.Index].Key<min){
                    min=target.Score.Parts[note.Part].Notes[note.Index].Key;
                    root=note;
                }
            }
        }
        if(min==int.MaxValue)foreach(var note in notes)if(target.Score.Parts[note.Part].Notes[note.Index].Key<min){
                min=target.Score.Parts[note.Part].Notes[note.Index].Key;
                root=note;
            }
        return root;
    }
    /// <summary>
    /// Orders chords by Distances count, most first, then within equal counts puts bases before
    /// inversions before omissions. Both sorts are stable, so setting order survives within each
    /// kind, and the result equals sorting by count descending, then by kind. First throws when the
    /// setting has no chords.
    /// </summary>
    private static List<Chord> GetChordsOrderedByPriority(ChordSettingModel setting){
        var result=new List<Chord>();
        var chords=new List<(Chord,int)>();
        foreach(var chord in setting.Chords){
            chords.Add((chord.Base,0));
            foreach(var inversion in chord.Inversions)chords.Add((inversion,1));
            foreach(var omission in chord.Omissions)chords.Add((omission,2));
        }
        chords=chords.OrderByDescending(c=>c.Item1.Distances.Count).ToList();
        int max=chords.First().Item1.Distances.Count;
        for(int groupStart=0;groupStart<chords.Count;){
            int length=0;
            // Measures the run of chords that share this group's Distances count.
            for(;groupStart+length<chords.Count&&chords[groupStart].Item1.Distances.Count==chords[groupStart+length].Item1.Distances.Count;length++)
                ;
            var group=new List<(Chord,int)>();
            for(int j=groupStart;j<groupStart+length;j++)group.Add((chords[j].Item1,chords[j].Item2));
            group=group.OrderBy(c=>c.Item2).ToList();
            result.AddRange(group.Select(c=>c.Item1));
            groupStart+=length;
        }
        return result;
    }
    /// <summary>
    /// Builds the chord tone by tone from root. Each distance is added to the previous target key,
    /// not to the key actually found, so distances are steps between successive tones. For each
    /// target it tries the keys Pitch.GetPerfect8thKeys returns, in order, and takes the first
    /// unused note with that key, so no note fills two tones. Example: root 60 with distances 4 and
    /// 3 seeks 64, then 67. On failure the result is cleared and false is returned.
    /// </summary>
    private static bool Matches(Chord chord,List<Location> notes,Location root,EditorModel target,out List<Location> result){
        result=new List<Location>(){root};
        var selected=new HashSet<Location>(){root};
        int currentKey=target.Score.Parts[root.Part].Notes[root.Index].Key;
        foreach(var distance in chord.Distances){
            int idealKey=currentKey+distance;
            bool found=false;
            foreach(var key in Pitch.GetPerfect8thKeys(idealKey)){
                foreach(var note in notes)
                    if(target.Score.Parts[note.Part].Notes[note.Index].Key==key&&!selected.Contains(note)){
                        found=true;
                        result.Add(note);
                        selected.Add(note);
                        break;
                    }
                if(found)break;
            }
            if(!found){
                result.Clear();
                return false;
            }
            currentKey=idealKey;
        }
        return true;
    }
    /// <summary>
    /// The chord's name as the detector prints it: the root key's name, then the chord's name
    /// after a space. With ommitM a major triad's "M" is left out, so C with "M" prints "C".
    /// </summary>
    public static string ToChordName(int rootKey,string chordName,bool ommitM){
        if(ommitM&&chordName=="M")chordName="";
        return Pitch.ToChordRootName(rootKey)+(chordName!=""?" "+chordName:chordName);
    }
    private static ChordDetectionResult CreateResult(Chord chord,List<Location> chordMatch,Chord basicChord,List<Location> basicChordMatch,List<Location> allNotes,Location root,EditorModel target,int transposeToC,List<Chord> chords,MenubarModel menubar,CancellationTokenSource token){
        foreach(var note in allNotes){
            // Any other note sharing a pitch class (key modulo NumKeysInOctave) with a matched
            // note joins that match, so doubled tones count as constituents.
            if(chordMatch.Any(c=>target.Score.Parts[c.Part].Notes[c.Index].Key%Pitch.NumKeysInOctave==target.Score.Parts[note.Part].Notes[note.Index].Key%Pitch.NumKeysInOctave)&&!chordMatch.Contains(note))chordMatch.Add(note);
            if(basicChordMatch.Any(c=>target.Score.Parts[c.Part].Notes[c.Index].Key%Pitch.NumKeysInOctave==target.Score.Parts[note.Part].Notes[note.Index].Key%Pitch.NumKeysInOctave)&&!basicChordMatch.Contains(note))basicChordMatch.Add(note);
        }
        if(token.IsCancellationRequested)return null;
        // On-chord naming applies only when the menubar enables it, the chord has at least two
        // distances, the root is the lowest matched key, and another matched note shares the
        // root's relative key, so the root is doubled.
        if(menubar.OnChord&&chord!=null&&chord.Distances.Count>1&&chordMatch.Min(c=>target.Score.Parts[c.Part].Notes[c.Index].Key)==target.Score.Parts[root.Part].Notes[root.Index].Key&&chordMatch.Where(c=>!c.Equals(root)).Any(c=>Pitch.ToRelativeKey(target.Score.Parts[c.Part].Notes[c.Index].Key)==Pitch.ToRelativeKey(target.Score.Parts[root.Part].Notes[root.Index].Key))){
            // Drops the lowest-keyed match and re-matches from the next lowest note, looking for a
            // chord with the same name. That chord is then named from this note, with the root as
            // DenominatorName.
            var rotatedMatch=chordMatch.OrderBy(c=>target.Score.Parts[c.Part].Notes[c.Index].Key).Skip(1).ToList();
            var rotatedMin=rotatedMatch.First();
            foreach(var candidate in chords){
                if(token.IsCancellationRequested)return null;
                if(candidate.Name==chord.Name&&Matches(candidate,rotatedMatch,rotatedMin,target,out var result)){
                    var contents=new List<ChordContent>();
                    foreach(var location in allNotes)contents.Add(new ChordContent(){Location=location,IsConstituent=chordMatch.Contains(location),IsBaseConstituent=basicChordMatch.Contains(location),Degree=Degree.GetValue(target.Score.Parts[location.Part].Notes[location.Index].Key,transposeToC)});
                    return new ChordDetectionResult(){Name=ToChordName(target.Score.Parts[rotatedMin.Part].Notes[rotatedMin.Index].Key,candidate.Name,menubar.OmmitM),DenominatorName=Pitch.ToChordRootName(target.Score.Parts[root.Part].Notes[root.Index].Key),InversionNth=candidate.InversionNth,BaseName=basicChord==null?"---":basicChord.Name,Function=ChordFunctionDetector.GetValue(target.Score.Parts[root.Part].Notes[root.Index].Key,transposeToC),Contents=contents};
                }
            }
            // When no same-named chord fits the rotated notes, the whole detection yields null.
            return null;
        }
        var noteContents=new List<ChordContent>();
        foreach(var location in allNotes)noteContents.Add(new ChordContent(){Location=location,IsConstituent=chordMatch.Contains(location),IsBaseConstituent=basicChordMatch.Contains(location),Degree=Degree.GetValue(target.Score.Parts[location.Part].Notes[location.Index].Key,transposeToC)});
        // Without a chord the name is "---" and InversionNth is -1; outside the on-chord branch
        // DenominatorName stays null.
        return new ChordDetectionResult(){Name=chord==null?"---":ToChordName(target.Score.Parts[root.Part].Notes[root.Index].Key,chord.Name,menubar.OmmitM),DenominatorName=null,InversionNth=chord==null?-1:chord.InversionNth,BaseName=basicChord==null?"---":basicChord.Name,Function=ChordFunctionDetector.GetValue(target.Score.Parts[root.Part].Notes[root.Index].Key,transposeToC),Contents=noteContents};
    }
}
