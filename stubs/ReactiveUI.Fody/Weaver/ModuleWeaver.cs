// Stands in for the weaver of the ReactiveUI.Fody package (not served here).
// Each auto-property marked [ReactiveUI.Fody.Helpers.Reactive] gets a setter that calls
// IReactiveObjectExtensions.RaiseAndSetIfChanged(this, ref <P>k__BackingField, value, "P"):
// the field is set and PropertyChanging/PropertyChanged are raised only when the value changes.
using System.Collections.Generic;
using System.Linq;
using Fody;
using Mono.Cecil;
using Mono.Cecil.Cil;

public class ModuleWeaver : BaseModuleWeaver
{
    const string AttributeName = "ReactiveUI.Fody.Helpers.ReactiveAttribute";

    public override IEnumerable<string> GetAssembliesForScanning()
    {
        yield return "ReactiveUI";
    }

    /// <summary>
    /// Only [Reactive] properties are rewritten here; the ReactiveUI.Fody weaver also rewrites
    /// [ObservableAsProperty] properties, which this stub leaves as they are.
    /// </summary>
    public override void Execute()
    {
        var raise = ModuleDefinition.ImportReference(FindTypeDefinition("ReactiveUI.IReactiveObjectExtensions")
            .Methods.Single(m => m.Name == "RaiseAndSetIfChanged"));

        foreach (var type in ModuleDefinition.GetTypes().ToList())
        foreach (var property in type.Properties)
        {
            var attribute = property.CustomAttributes.FirstOrDefault(a => a.AttributeType.FullName == AttributeName);
            if (attribute == null)
                continue;
            var field = type.Fields.FirstOrDefault(f => f.Name == $"<{property.Name}>k__BackingField");
            if (field == null || property.SetMethod == null)
            {
                WriteError($"[Reactive] {type.FullName}.{property.Name} is not an auto-property with a setter", property.GetMethod);
                continue;
            }
            if (!IsReactiveObject(type))
            {
                WriteError($"[Reactive] {type.FullName}.{property.Name}: {type.FullName} does not implement ReactiveUI.IReactiveObject", property.SetMethod);
                continue;
            }

            TypeReference self = type;
            FieldReference fieldRef = field;
            if (type.HasGenericParameters)
            {
                var instance = new GenericInstanceType(type);
                foreach (var parameter in type.GenericParameters)
                    instance.GenericArguments.Add(parameter);
                self = instance;
                fieldRef = new FieldReference(field.Name, field.FieldType, instance);
            }
            var call = new GenericInstanceMethod(raise);
            call.GenericArguments.Add(self);
            call.GenericArguments.Add(property.PropertyType);

            var setter = property.SetMethod;
            setter.Body.Instructions.Clear();
            setter.Body.ExceptionHandlers.Clear();
            setter.Body.Variables.Clear();
            setter.DebugInformation.SequencePoints.Clear();
            setter.DebugInformation.Scope = null;
            var il = setter.Body.GetILProcessor();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldflda, fieldRef);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldstr, property.Name);
            il.Emit(OpCodes.Call, call);
            il.Emit(OpCodes.Pop);
            il.Emit(OpCodes.Ret);
        }
    }

    static bool IsReactiveObject(TypeDefinition type)
    {
        for (var t = type; t != null; t = t.BaseType?.Resolve())
            if (t.Interfaces.Any(i => i.InterfaceType.FullName == "ReactiveUI.IReactiveObject"))
                return true;
        return false;
    }
}
