/*
 * Carries one settings request; lowercase property names match JSON keys directly, since
 * JavaScriptSerializer maps properties by name.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace BrimeRia {
  public sealed class SettingsRequest {
    public int schema {get;set;}
    public int id {get;set;}
    public string token {get;set;}
    public string action {get;set;}
    public string revision {get;set;}
    public Dictionary<string,object> values {get;set;}
  }
}
