// Stand-in for the Fluent.Net library, which no registry here serves: the part of Fluent's FTL syntax that the
// plug-in's files use (`id = text` with indented continuation lines, `{ $name }` placeables, `#` comments),
// parsed and formatted for real, numbers in the context's locale.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Fluent.Net {
  public class MessageContextOptions {
    public bool UseIsolating { get; set; } = true;
  }

  public class ParseException: Exception {
    public ParseException(string message): base(message) {
    }
  }

  public class MessageContext {
    static readonly Regex placeable = new Regex(@"\{\s*\$([A-Za-z][\w-]*)\s*\}");

    readonly CultureInfo culture;
    readonly bool useIsolating;
    readonly Dictionary<string, string> messages = new Dictionary<string, string>();

    public MessageContext(string locale, MessageContextOptions options) {
      culture = new CultureInfo(locale);
      useIsolating = options.UseIsolating;
    }

    // Adds the messages of an FTL resource; gives back the errors of the lines that it could not read.
    public IList<ParseException> AddMessages(TextReader reader) {
      var errors = new List<ParseException>();
      string id = null, line;
      for(int number = 1; (line = reader.ReadLine()) != null; number++) {
        if(line.Trim().Length == 0) continue;
        if(line.StartsWith("#")) {
          id = null;
        } else if(char.IsWhiteSpace(line[0]) && id != null) {
          messages[id] += (messages[id].Length > 0 ? "\n" : "") + line.Trim();
        } else if(line.IndexOf('=') > 0) {
          id = line.Substring(0, line.IndexOf('=')).Trim();
          messages[id] = line.Substring(line.IndexOf('=') + 1).Trim();
        } else {
          id = null;
          errors.Add(new ParseException($"Line {number}: expected `id = value`: {line}"));
        }
      }
      return errors;
    }

    public bool HasMessage(string id) {
      return messages.ContainsKey(id);
    }

    // The message with its placeables filled from args; a missing variable stays as `{$name}`.
    public string Format(string id, IDictionary<string, object> args) {
      return placeable.Replace(messages[id], m => {
        object value = null;
        if(args == null || !args.TryGetValue(m.Groups[1].Value, out value)) return "{$" + m.Groups[1].Value + "}";
        var text = Convert.ToString(value, culture);
        return useIsolating ? "\u2068" + text + "\u2069" : text;
      });
    }
  }
}
