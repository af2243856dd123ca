using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using PRISAREN.Mcp.Abstractions;

namespace PRISAREN.Mcp.Tasks
{
  // Field names carry the legacy m_ prefix, so the verbatim name is turned into a
  // lower_snake column. This class has two sources: a frozen ledger of the names
  // already published, and a reviewed correction list for the bindings that
  // strayed from the convention.
  //
  // Both sources are embedded resources, loaded once, and never persisted.
  public static class TaskFieldNaming
  {
    // Derives the lower_snake SQL column for a logical field path. Path segments
    // are joined with '_', and explicit indexes are kept while '*' is dropped.
    public static string Derive( string member )
    {
      if( member == null )
        throw new ArgumentNullException( "member" );

      string prefix;

      // A member with no path syntax is stemmed whole; only this case can lose a Hungarian prefix
      // without the segment loop.
      if( member.IndexOf( '.' ) < 0 && member.IndexOf( '[' ) < 0 )
        return Snake( Stem( member, out prefix ) );

      var builder = new StringBuilder();

      foreach( string segment in member.Split( '.' ) )
      {
        int open = segment.IndexOf( '[' );
        string stem = open < 0 ? segment : segment.Substring( 0, open );

        if( builder.Length > 0 )
          builder.Append( '_' );

        builder.Append( Snake( Stem( stem, out prefix ) ) );

        // Handles several index groups in one segment, such as "a[1][2]", which yields "a_1_2".
        while( open >= 0 )
        {
          // A '[' with no matching ']' gives close of -1, and Substring then throws
          // ArgumentOutOfRangeException.
          int close = segment.IndexOf( ']', open );
          string index = segment.Substring( open + 1, close - open - 1 );

          // A "*" wildcard adds nothing, so "m_Items[*]" and "m_Items" share the column "items".
          if( index != "*" )
            builder.Append( '_' ).Append( index );

          open = segment.IndexOf( '[', close );
        }
      }

      return builder.ToString();
    }

    // Derives the column set for one scalar family. A name that collides within
    // the family or with a reserved name keeps its Hungarian prefix when it has
    // one; any collision that remains gets a numeric suffix.
    public static IReadOnlyList<KeyValuePair<string, string>> DeriveAll( IReadOnlyList<string> members, IReadOnlyCollection<string> reserved = null )
    {
      if( members == null )
        throw new ArgumentNullException( "members" );

      var taken = new HashSet<string>( reserved ?? new string[] {}, StringComparer.Ordinal );
      var raw = new Dictionary<string, int>( StringComparer.Ordinal );
      var derived = new string[ members.Count ];

      for( int index = 0; index < members.Count; ++index )
      {
        derived[ index ] = Derive( members[ index ] );
        int occurrences;
        // Counts occurrences of each derived name across the whole family before any is chosen, so
        // order does not decide which entries are treated as collisions.
        raw[ derived[ index ] ] = raw.TryGetValue( derived[ index ], out occurrences ) ? occurrences + 1 : 1;
      }

      var names = new string[ members.Count ];
      // Seeded with the reserved names so no emitted column ever equals one of them.
      var emitted = new HashSet<string>( taken, StringComparer.Ordinal );

      for( int index = 0; index < members.Count; ++index )
      {
        string chosen = derived[ index ];

        // A name is disambiguated by prefix when it appears more than once in this family or
        // clashes with a reserved name, even if the first occurrence would have been free.
        if( raw[ chosen ] > 1 || taken.Contains( chosen ) )
        {
          string prefix = string.Empty;
          // Only a simple member can yield a prefix; a path keeps an empty prefix and so skips
          // straight to the numeric suffix.
          string stem = members[ index ].IndexOf( '.' ) < 0 && members[ index ].IndexOf( '[' ) < 0 ? Stem( members[ index ], out prefix ) : members[ index ];

          if( prefix.Length > 0 )
            chosen = prefix + '_' + Snake( stem );
        }

        string candidate = chosen;
        int suffix = 2;

        // Suffixes start at 2, so the second "count" becomes "count_2"; the loop also skips a
        // suffixed name that is already reserved or emitted.
        while( !emitted.Add( candidate ) )
        {
          candidate = chosen + '_' + suffix.ToString( CultureInfo.InvariantCulture );
          ++suffix;
        }

        names[ index ] = candidate;
      }

      var result = new KeyValuePair<string, string>[ members.Count ];

      for( int index = 0; index < members.Count; ++index )
        result[ index ] = new KeyValuePair<string, string>( members[ index ], names[ index ] );

      return result;
    }

    // The published column of a field, or null when the frozen ledger has none.
    public static string SqlName( string owner, string member )
    {
      if( owner == null )
        throw new ArgumentNullException( "owner" );

      if( member == null )
        throw new ArgumentNullException( "member" );

      string name;
      // The key is owner and member joined by '.', the same form the ledger lines use and Render
      // writes.
      return Frozen.Value.TryGetValue( owner + "." + member, out name ) ? name : null;
    }

    public static string SqlName( string key )
    {
      if( key == null )
        throw new ArgumentNullException( "key" );

      string name;
      return Frozen.Value.TryGetValue( key, out name ) ? name : null;
    }

    // The frozen ledger, exposed so the audit can state what was published.
    public static IReadOnlyDictionary<string, string> FrozenMap
    {
      get { return Frozen.Value; }
    }

    // The reviewed deviations, each carrying the reason it exists.
    public static IReadOnlyList<TaskFieldNameOverride> Overrides
    {
      get { return Corrections.Value; }
    }

    internal const string FrozenResource = "PRISAREN.Mcp.Tasks.task-field-names.tsv";
    internal const string OverridesResource = "PRISAREN.Mcp.Tasks.task-field-name-overrides.tsv";

    // Renders one owner's names in the frozen ledger's line format.
    internal static string Render( string owner, IReadOnlyList<KeyValuePair<string, string>> names )
    {
      var result = new StringBuilder();

      foreach( var name in names )
        result.Append( owner ).Append( '.' ).Append( name.Key ).Append( '\t' ).Append( name.Value ).Append( '\n' );

      return result.ToString();
    }

    // Hungarian type letters, so a prefix is recognized but not merely
    // "anything before the first capital", which would eat real words.
    private static readonly HashSet<string> Hungarian = new HashSet<string>(
      new string[]
      {
        "b", "c", "d", "f", "i", "l", "n", "p", "u", "ul", "uc", "ui", "us", "sz",
        "psz", "pl", "pb", "dw", "w",
      },
      StringComparer.Ordinal );

    private static IReadOnlyList<TaskFieldNameOverride> LoadOverrides()
    {
      var result = new List<TaskFieldNameOverride>();
      var keys = new HashSet<string>( StringComparer.Ordinal );

      foreach( string[] row in TaskFieldResources.Rows( OverridesResource, 3 ) )
      {
        // A key repeated in the overrides file fails the load rather than letting one row shadow
        // another.
        if( !keys.Add( row[ 0 ] ) )
          throw new InvalidOperationException( "Duplicate override for " + row[ 0 ] + " in " + OverridesResource + "." );

        // A blank or whitespace-only reason is rejected, so every override exposed by Overrides
        // carries a reason.
        if( row[ 2 ].Trim().Length == 0 )
          throw new InvalidOperationException( "Override for " + row[ 0 ] + " has no reason." );

        result.Add( new TaskFieldNameOverride( row[ 0 ], row[ 1 ], row[ 2 ] ) );
      }

      return result;
    }

    private static string Stem( string member, out string prefix )
    {
      prefix = string.Empty;

      if( !member.StartsWith( "m_", StringComparison.Ordinal ) || member.Length <= 2 )
        return member;

      string rest = member.Substring( 2 );
      int letters = 0;

      while( letters < rest.Length && rest[ letters ] >= 'a' && rest[ letters ] <= 'z' )
        ++letters;

      // A prefix counts only when a lowercase run is followed by a capital, so m_count (no
      // capital) and m_Name (no lowercase run) return the text after m_ unchanged.
      if( letters == 0 || letters >= rest.Length || rest[ letters ] < 'A' || rest[ letters ] > 'Z' )
        return rest;

      string candidate = rest.Substring( 0, letters );

      // Only listed type letters are stripped; m_userName keeps "userName" because "user" is not a
      // Hungarian letter set.
      if( !Hungarian.Contains( candidate ) )
        return rest;

      prefix = candidate;
      return rest.Substring( letters );
    }

    // Full lower_snake for one logical-path stem. Runs of capitals are kept whole
    // so acronyms read as one unit (LastGUID, SND, EA) rather than letter by
    // letter, and a bare capital that merely starts a word is not misread as one.
    private static string Snake( string name )
    {
      var result = new StringBuilder( name.Length + 8 );

      for( int index = 0; index < name.Length; ++index )
      {
        char current = name[ index ];
        bool capital = current >= 'A' && current <= 'Z';

        if( capital && index > 0 )
        {
          char prior = name[ index - 1 ];
          bool priorCapital = prior >= 'A' && prior <= 'Z';
          bool followedByLower = index + 1 < name.Length && name[ index + 1 ] >= 'a' && name[ index + 1 ] <= 'z';

          // A capital opens a new word after a lowercase letter, or when it starts a word after an
          // acronym: "LastGUIDValue" becomes "last_guid_value", and "SND" stays "snd".
          if( prior != '_' && ( !priorCapital || followedByLower ) )
            result.Append( '_' );
        }

        // Only ASCII A-Z is lowered; other characters, including non-ASCII letters, pass through
        // unchanged.
        result.Append( capital ? (char)( current + ( 'a' - 'A' ) ) : current );
      }

      return result.ToString();
    }

    // The published, already-consumed names, keyed ordinally.
    private static Dictionary<string, string> LoadFrozen()
    {
      var result = new Dictionary<string, string>( StringComparer.Ordinal );

      foreach( string[] row in TaskFieldResources.Rows( FrozenResource, 2 ) )
        result.Add( row[ 0 ], row[ 1 ] );

      return result;
    }

    /// <summary>
    /// Lazy with its default mode loads each file at most once across threads; a load that throws
    /// is cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Dictionary<string, string>> Frozen = new Lazy<Dictionary<string, string>>( LoadFrozen );
    private static readonly Lazy<IReadOnlyList<TaskFieldNameOverride>> Corrections = new Lazy<IReadOnlyList<TaskFieldNameOverride>>( LoadOverrides );
  }

  // A reviewed deviation from TaskFieldNaming.Derive, recorded with the reason it
  // exists.
  public sealed class TaskFieldNameOverride
  {
    internal TaskFieldNameOverride( string key, string name, string reason )
    {
      Key = key;
      Name = name;
      Reason = reason;
    }

    public string Key { get; }
    public string Name { get; }

    // Why the binding strayed from the convention. Surfaced so a release audit
    // can state, rather than infer, which names are deliberate.
    public string Reason { get; }
  }

  internal static class TaskFieldResources
  {
    public static List<string[]> Rows( string resource, int cells )
    {
      var result = new List<string[]>();

      using( Stream stream = typeof( TaskFieldResources ).Assembly.GetManifestResourceStream( resource ) )
      {
        if( stream == null )
          throw new InvalidOperationException( "Embedded resource " + resource + " is missing." );

        using( var reader = new StreamReader( stream, Encoding.UTF8 ) )
        {
          string line;

          while( ( line = reader.ReadLine() ) != null )
          {
            // Empty lines and lines starting with '#' are skipped; a line holding only spaces is
            // not empty and is checked as data.
            if( line.Length == 0 || line[ 0 ] == '#' )
              continue;

            string[] parts = line.Split( '\t' );

            // Every data line must split into exactly the expected number of tab-separated cells
            // with a non-empty key; trailing tabs add cells and fail this check.
            if( parts.Length != cells || parts[ 0 ].Length == 0 )
              throw new InvalidOperationException( "Malformed line in " + resource + ": " + line );

            result.Add( parts );
          }
        }
      }

      return result;
    }
  }

  public sealed class TaskScalarMember<TOwner>
  {
    internal TaskScalarMember( string owner, string name, Type type, PrisarenValueKind kind, PrisarenPhysicalType physical, Func<TOwner, PrisarenValue> read )
      : this( owner, name, name, owner, name, type, kind, physical, read, null )
    {
    }

    internal TaskScalarMember( string owner, string name, string path, string declaringOwner, string declaringMember, Type type, PrisarenValueKind kind, PrisarenPhysicalType physical, Func<TOwner, PrisarenValue> read )
      : this( owner, name, path, declaringOwner, declaringMember, type, kind, physical, read, null )
    {
    }

    internal TaskScalarMember( string owner, string name, string path, string declaringOwner, string declaringMember, Type type, PrisarenValueKind kind, PrisarenPhysicalType physical, Func<TOwner, PrisarenValue> read, Action<TOwner, object> write )
    {
      Owner = owner;
      Name = name;
      Path = path;
      DeclaringOwner = declaringOwner;
      DeclaringMember = declaringMember;
      Type = type;
      ValueKind = kind;
      PhysicalType = physical;
      Read = read;
      Write = write;
    }

    public string Owner { get; }
    public string Name { get; }
    public string Path { get; }
    public string DeclaringOwner { get; }
    public string DeclaringMember { get; }
    /// <summary>
    /// True when the member was reached through a path, so its name differs from the member that
    /// declares it.
    /// </summary>
    public bool IsNested { get { return !string.Equals( Name, DeclaringMember, StringComparison.Ordinal ); } }
    public Type Type { get; }
    public PrisarenValueKind ValueKind { get; }
    public PrisarenPhysicalType PhysicalType { get; }
    public Func<TOwner, PrisarenValue> Read { get; }
    public Action<TOwner, object> Write { get; }
  }
}
