/*
 * Copies public property values from one object to another by reflection, pairing properties by
 * name.
 */
using System.Linq;
using System.Reflection;

namespace DorleLix.Modules.Shared.Utils;

public static class ObjectExtensions
{
  public static void CopyPropertiesTo(this object source, object destination)
  {
    var properties = source.GetType().GetProperties();
    var destProperties = destination.GetType().GetProperties();

    foreach (var sourceProp in properties)
    {
      // A pair needs the exact same type, so a float? source never fills a float destination;
      // read-only targets are skipped.
      var destProp = destProperties.FirstOrDefault(p => p.Name == sourceProp.Name &&
                                                       p.PropertyType == sourceProp.PropertyType &&
                                                       p.CanWrite);
      if (destProp != null)
      {
        var value = sourceProp.GetValue(source);
        destProp.SetValue(destination, value);
      }
    }
  }
}
