using System;
using System.Collections.Generic;
using Fluent.Net;

namespace RenviNo.SyrvePOS.SmartGuardPlugin {
  public class TranslationService {
    readonly IEnumerable<MessageContext> contexts;

    public TranslationService(IEnumerable<MessageContext> contexts) {
      this.contexts = contexts;
    }

    // The formatted message of the first context that has it; the id itself where none has.
    public String GetString(String id, IDictionary<String, Object> args = null) {
      foreach(var context in contexts) {
        if(context.HasMessage(id)) return context.Format(id, args);
      }
      return id;
    }

    // Args("name", value, "name2", value2, ...)
    public static IDictionary<String, Object> Args(params Object[] namesAndValues) {
      var args = new Dictionary<String, Object>();
      for(int i = 0; i + 1 < namesAndValues.Length; i += 2) {
        args[(String)namesAndValues[i]] = namesAndValues[i + 1];
      }
      return args;
    }
  }
}
