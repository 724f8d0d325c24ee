/*
 * Base for filter view models: loads the filter model's properties into itself, writes them back
 * on Save, and keeps a construction-time copy so Restore returns both model and view model to that
 * state.
 */
using System;
using ReactiveUI.Validation.Helpers;
using DorleLix.Modules.Shared.Utils;
using CameraDLL.Models.Filters;
using CameraDLL.Models;
namespace DorleLix.Modules.Shared.Pages.Camera.ViewModels;

public abstract class BaseFilterViewModel : ReactiveValidationObject
{
    public FilterType Type => Model.Type;
    public IFilter Model { get; }
    public IFilter BackupModel { get; }

    public BaseFilterViewModel(IFilter model)
    {
        Model = model;
        // Requires the model's runtime type to have a parameterless constructor.
        BackupModel = (IFilter)Activator.CreateInstance(model.GetType())!;

        model.CopyPropertiesTo(BackupModel);

        Load();
    }

    public virtual void Load()
    {
        Model.CopyPropertiesTo(this);
    }

    public virtual void Save()
    {
        this.CopyPropertiesTo(Model);
    }

    public virtual void Restore()
    {
        BackupModel.CopyPropertiesTo(Model);
        Load();
    }
}
