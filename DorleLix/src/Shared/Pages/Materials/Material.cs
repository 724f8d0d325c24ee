using System;

namespace DorleLix.Modules.Shared.Pages.Materials
{
  public class Material
  {
    public Material()
    {
    }

    /// <summary>
    /// Each new Material gets a fresh Id. A copy keeps the same Id only if it is assigned
    /// explicitly.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Spec { get; set; } = "";            // ex.: "Aço 304"
    public string Type { get; set; } = "Preenchimento";            // ex.: "Preenchimento"
    public double QPulseUs { get; set; } = 5.0;         // padronizado
    public double Velocity { get; set; }              // mm/s
    public double Power { get; set; }                 // W
    public int Passes { get; set; } = 1;              // default 1

    // Controle de origem e edição
    public MaterialStatus Status { get; set; }
    public Material? Baseline { get; set; }           // valor original (null se Novo)
    public bool HasBaseline => Baseline != null;
    /// <summary>
    /// This follows Status alone and does not compare the values with Baseline.
    /// </summary>
    public bool IsEdited => Status == MaterialStatus.Edited;

    // Estado de UI
    public bool IsSelectedForExport { get; set; }
  }
}
