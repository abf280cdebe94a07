/*
 * Extracts code-range directives from markdown. The first "[repo link=1]" tag names the
 * repository, and start/stop markers for the same file are paired in order.
 */
using System.Text.RegularExpressions;

namespace CNote.Core;
public sealed record GitDirective(string Repository,string File,int Start,int Stop,string? RepositoryId=null,string? Commit=null);
public static partial class GitDirectives
{
	[GeneratedRegex(@"\[(?<repo>[^\]\r\n]+)\s+link=1\]", RegexOptions.CultureInvariant)] private static partial Regex Repo();
	[GeneratedRegex(@"<c-note\.dev\s+link=1\s+file=(?<file>[^\s<>]+)\s+line=(?<line>\d+)/(?<mode>start|stop)>", RegexOptions.CultureInvariant)] private static partial Regex Marker();
	public static IReadOnlyList<GitDirective> Parse(string markdown)
	{ if(Repo().Match(markdown) is not {Success:true} repository) return []; var output=new List<GitDirective>(); string?file=null; int start=0;
		// Markers are skipped if their line is below 1, or if the path is absolute, holds a
		// backslash, or has an empty, "." or ".." segment.
		foreach(Match match in Marker().Matches(markdown)){ if(!int.TryParse(match.Groups["line"].Value,out var line)||line<1)continue; var path=match.Groups["file"].Value; if(path.StartsWith('/')||path.Split('/').Any(segment=>segment is ".."or"."or"") ||path.Contains('\\'))continue;
			if(match.Groups["mode"].Value=="start"){file=path;start=line;continue;} if(file!=path||line<start)continue; output.Add(new(repository.Groups["repo"].Value.Trim(),path,start,line)); file=null; }
		return output; }
}
