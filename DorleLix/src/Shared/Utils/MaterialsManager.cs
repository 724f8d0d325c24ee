/*
 * Keeps a list of material presets for each machine model and saves the whole set as one JSON
 * file. Each preset holds a name, spec, type, velocity, power, pulse and pass count. The static
 * tables are cloned once into DefaultsByModel. The first time a model's list is asked for,
 * GetOrSeedMaterials copies that model's defaults into the store with new ids, status Default and
 * a Baseline snapshot, and records the model so it is never seeded again. Every public mutator
 * goes through that seeding step, changes the live list in place, then calls Save to rewrite the
 * file. Load runs once from the constructor and accepts both the current two-part JSON shape and
 * an older bare dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using static DorleLix.Modules.Shared.Utils.Common;
using DorleLix.Modules.Shared.Pages.Materials;
using static DorleLix.Modules.Shared.Services.Machine.Utils.Enums;

namespace DorleLix.Modules.Shared.Utils;

/// <summary>
/// Not static and not a singleton, so each instance loads its own copy of the file and saves over
/// it. Two instances in one process do not see each other's changes, and whichever saves last
/// decides the file content.
/// </summary>
public class MaterialsManager
{
    /// <summary>
    /// Fallback table for every model that is not matched by name in BuildPlaceholderDefaults and
    /// that GetMachineType classes as Cartesian. It holds three names with one "Preenchimento" and
    /// one "Corte" row each, and every row sets Passes explicitly.
    /// </summary>
    private static readonly List<Material> CartesianDefaults = new()
    {
        new Material { Name = "MDF",     Type = "Preenchimento", Velocity = 40, Power = 80, Passes = 1},
        new Material { Name = "MDF",     Type = "Corte",         Velocity = 20, Power = 100, Passes = 3},
        new Material { Name = "Acrílico", Type = "Preenchimento", Velocity = 60, Power = 65, Passes = 1},
        new Material { Name = "Acrílico", Type = "Corte",         Velocity = 15, Power = 100, Passes = 4},
        new Material { Name = "Couro",    Type = "Preenchimento", Velocity = 50, Power = 70, Passes = 1},
        new Material { Name = "Couro",    Type = "Corte",         Velocity = 25, Power = 90, Passes = 2},
    };

    /// <summary>
    /// Fallback table for models that GetMachineType classes as Galvo and that have no table of
    /// their own. It has four entries, all of Type "Preenchimento" with Passes between 1 and 3, and
    /// velocities far higher than in the Cartesian table.
    /// </summary>
    private static readonly List<Material> GalvoDefaults = new()
    {
        new Material { Name = "Inox",     Type = "Preenchimento", Velocity = 800,  Power = 70, Passes = 3},
        new Material { Name = "Alumínio", Type = "Preenchimento", Velocity = 1200, Power = 60, Passes = 2},
        new Material { Name = "Plástico", Type = "Preenchimento", Velocity = 1500, Power = 40, Passes = 1},
        new Material { Name = "Cobre",    Type = "Preenchimento", Velocity = 600,  Power = 80, Passes = 3},
    };

    /// <summary>
    /// Table used only for MachineModel.DueFlow. No row sets Passes, so each copy keeps whatever
    /// Passes value Material starts with. Rows without Spec leave it unset, and Import's duplicate
    /// check compares Spec as well, so a preset without a Spec matches only incoming items whose
    /// Spec is also unset.
    /// </summary>
    private static readonly List<Material> DueFlowDefaults = new()
    {
        new Material { Name = "Acrílico", Spec = "2mm",                  Type = "Corte", Velocity = 12, Power = 100},
        new Material { Name = "Acrílico", Spec = "3mm",                  Type = "Corte", Velocity = 10, Power = 100},
        new Material { Name = "Acrílico", Spec = "4mm",                  Type = "Corte", Velocity = 5, Power = 100},
        new Material { Name = "Acrílico", Spec = "6mm",                  Type = "Corte", Velocity = 3, Power = 100},
        new Material { Name = "Acrílico",                                Type = "Preenchimento", Velocity = 100, Power = 5},
        new Material { Name = "EVA", Spec = "1,6mm",                     Type = "Corte", Velocity = 40, Power = 20},
        new Material { Name = "EVA", Spec = "2mm",                       Type = "Corte", Velocity = 25, Power = 20},
        new Material { Name = "EVA", Spec = "8mm",                       Type = "Corte", Velocity = 5, Power = 30},
        new Material { Name = "EVA", Spec = "10mm",                      Type = "Corte", Velocity = 15, Power = 50},
        new Material { Name = "EVA",                                     Type = "Contorno", Velocity = 25, Power = 10},
        new Material { Name = "EVA",                                     Type = "Preenchimento", Velocity = 100, Power = 5},
        new Material { Name = "EVA adesivado c/ Glitter", Spec = "2mm",  Type = "Corte", Velocity = 15, Power = 25},
        new Material { Name = "EVA adesivado", Spec = "1,5mm",           Type = "Corte", Velocity = 18, Power = 20},
        new Material { Name = "EVA c/ Glitter", Spec = "2mm",            Type = "Corte", Velocity = 25, Power = 20},
        new Material { Name = "Feltro", Spec = "1,2mm",                  Type = "Corte", Velocity = 50, Power = 20},
        new Material { Name = "Feltro", Spec = "3mm",                    Type = "Corte", Velocity = 22, Power = 25},
        new Material { Name = "Feltro",                                  Type = "Contorno", Velocity = 50, Power = 7},
        new Material { Name = "Feltro",                                  Type = "Preenchimento", Velocity = 100, Power = 5},
        new Material { Name = "Papel", Spec = "90g",                     Type = "Corte", Velocity = 50, Power = 10},
        new Material { Name = "Papel", Spec = "120g",                    Type = "Corte", Velocity = 45, Power = 10},
        new Material { Name = "Papel", Spec = "180g",                    Type = "Corte", Velocity = 30, Power = 10},
        new Material { Name = "Papel", Spec = "250g",                    Type = "Corte", Velocity = 15, Power = 10},
        new Material { Name = "Papel", Spec = "90g",                     Type = "Contorno", Velocity = 20, Power = 8},
        new Material { Name = "Papel", Spec = "90g",                     Type = "Preenchimento", Velocity = 100, Power = 15},
        new Material { Name = "XPS", Spec = "5mm",                       Type = "Corte", Velocity = 18, Power = 25},
        new Material { Name = "Petg", Spec = "0,5mm",                    Type = "Corte", Velocity = 12, Power = 50},
        new Material { Name = "Acetato", Spec = "1mm",                   Type = "Corte", Velocity = 18, Power = 30},
        new Material { Name = "Couro ecológico (PU)", Spec = "0,5mm",    Type = "Corte", Velocity = 20, Power = 40},
        new Material { Name = "Couro ecológico (PU)",                    Type = "Contorno", Velocity = 10, Power = 3},
        new Material { Name = "Couro ecológico (PU)",                    Type = "Preenchimento", Velocity = 100, Power = 1},
        new Material { Name = "Bambu", Spec = "3mm",                     Type = "Corte", Velocity = 10, Power = 100},
        new Material { Name = "Bambu", Spec = "5mm",                     Type = "Corte", Velocity = 5, Power = 100},
        new Material { Name = "Bambu",                                   Type = "Contorno", Velocity = 40, Power = 15},
        new Material { Name = "Bambu",                                   Type = "Preenchimento", Velocity = 100, Power = 15},
        new Material { Name = "Compensado Virola", Spec = "2,8mm",       Type = "Corte", Velocity = 12, Power = 100},
        new Material { Name = "Compensado Marfim", Spec = "2,8mm",       Type = "Corte", Velocity = 12, Power = 100},
        new Material { Name = "Compensado Curupixá", Spec = "1,8mm",     Type = "Corte", Velocity = 10, Power = 100},
        new Material { Name = "Compensado Tauari", Spec = "1,8mm",       Type = "Corte", Velocity = 10, Power = 100},
        new Material { Name = "Compensado Amapá", Spec = "1,8mm",        Type = "Corte", Velocity = 10, Power = 100},
        new Material { Name = "Compensado",                              Type = "Preenchimento", Velocity = 100, Power = 15},
        new Material { Name = "Madeira Cumaru", Spec = "2,5mm",          Type = "Corte", Velocity = 12, Power = 100},
        new Material { Name = "Madeira Cumaru",                          Type = "Contorno", Velocity = 40, Power = 20},
        new Material { Name = "Madeira Cumaru",                          Type = "Preenchimento", Velocity = 100, Power = 15},
        new Material { Name = "MDF Pinus", Spec = "3mm",                 Type = "Corte", Velocity = 10, Power = 100},
        new Material { Name = "MDF Pinus", Spec = "6mm",                 Type = "Corte", Velocity = 3, Power = 100},
        new Material { Name = "MDF Pinus",                               Type = "Contorno", Velocity = 40, Power = 20},
        new Material { Name = "MDF Pinus",                               Type = "Preenchimento", Velocity = 100, Power = 15},
        new Material { Name = "Balsa", Spec = "1,5mm",                   Type = "Corte", Velocity = 60, Power = 40},
        new Material { Name = "Balsa",                                   Type = "Contorno", Velocity = 40, Power = 15},
        new Material { Name = "Balsa",                                   Type = "Preenchimento", Velocity = 100, Power = 15},
        new Material { Name = "Papel Couro",                             Type = "Contorno", Velocity = 40, Power = 15},
        new Material { Name = "Papel Couro",                             Type = "Preenchimento", Velocity = 100, Power = 10},
        new Material { Name = "Horller", Spec = "1,8mm",                 Type = "Corte", Velocity = 12, Power = 100},
        new Material { Name = "Horller", Spec = "2mm",                   Type = "Corte", Velocity = 10, Power = 100},
        new Material { Name = "Horller", Spec = "3mm",                   Type = "Corte", Velocity = 7, Power = 100},
        new Material { Name = "Horller",                                 Type = "Vinco", Velocity = 30, Power = 100},
        new Material { Name = "Horller",                                 Type = "Contorno", Velocity = 40, Power = 10},
        new Material { Name = "Horller",                                 Type = "Preenchimento", Velocity = 100, Power = 10},
        new Material { Name = "Tecido", Spec = "Organza",                Type = "Corte", Velocity = 80, Power = 12},
        new Material { Name = "Tecido", Spec = "Cetim",                  Type = "Corte", Velocity = 90, Power = 9},
        new Material { Name = "Borracha carimbo laranja", Spec = "2,2mm", Type = "Corte", Velocity = 12, Power = 100},
        new Material { Name = "Borracha carimbo laranja",                  Type = "Preenchimento", Velocity = 100, Power = 80},
        new Material { Name = "Borracha carimbo cinza", Spec = "2,2mm",    Type = "Corte", Velocity = 8, Power = 100},
        new Material { Name = "Tábua de madeira",                                Type = "Contorno", Velocity = 50, Power = 15},
        new Material { Name = "Tábua de madeira",                                Type = "Preenchimento", Velocity = 100, Power = 15},
        new Material { Name = "Metal",                                   Type = "Preenchimento", Velocity = 40, Power = 100},
        new Material { Name = "Metal pintado",                           Type = "Preenchimento", Velocity = 100, Power = 20},
        new Material { Name = "Vidro",                                   Type = "Preenchimento", Velocity = 100, Power = 10},
        new Material { Name = "Espelho",                                 Type = "Contorno", Velocity = 100, Power = 10},
        new Material { Name = "Copo Stanley",                            Type = "Preenchimento", Velocity = 150, Power = 70},
        new Material { Name = "Lápis",                                   Type = "Preenchimento", Velocity = 80, Power = 20},
        new Material { Name = "Lápis",                                   Type = "Contorno", Velocity = 30, Power = 10},
    };
    /// <summary>
    /// Table used only for MachineModel.DueFlow2. It has the same Name/Spec/Type rows as
    /// DueFlowDefaults with some Velocity and Power values changed. Power is a double, as the 0.5
    /// and 0.1 values show, so fractional power settings are valid here and are compared with
    /// Equals in ValuesEqual.
    /// </summary>
    private static readonly List<Material> DueFlow2Defaults = new()
    {
        new Material { Name = "Acrílico", Spec = "2mm",                  Type = "Corte", Velocity = 18, Power = 100},
        new Material { Name = "Acrílico", Spec = "3mm",                  Type = "Corte", Velocity = 16, Power = 100},
        new Material { Name = "Acrílico", Spec = "4mm",                  Type = "Corte", Velocity = 12, Power = 100},
        new Material { Name = "Acrílico", Spec = "6mm",                  Type = "Corte", Velocity = 8, Power = 100},
        new Material { Name = "Acrílico",                                Type = "Preenchimento", Velocity = 100, Power = 3},
        new Material { Name = "EVA", Spec = "1,6mm",                     Type = "Corte", Velocity = 40, Power = 18},
        new Material { Name = "EVA", Spec = "2mm",                       Type = "Corte", Velocity = 40, Power = 15},
        new Material { Name = "EVA", Spec = "8mm",                       Type = "Corte", Velocity = 40, Power = 12},
        new Material { Name = "EVA", Spec = "10mm",                      Type = "Corte", Velocity = 50, Power = 40},
        new Material { Name = "EVA",                                     Type = "Contorno", Velocity = 40, Power = 1},
        new Material { Name = "EVA",                                     Type = "Preenchimento", Velocity = 200, Power = 1},
        new Material { Name = "EVA adesivado c/ Glitter", Spec = "2mm",  Type = "Corte", Velocity = 40, Power = 25},
        new Material { Name = "EVA adesivado", Spec = "1,5mm",           Type = "Corte", Velocity = 40, Power = 20},
        new Material { Name = "EVA c/ Glitter", Spec = "2mm",            Type = "Corte", Velocity = 40, Power = 20},
        new Material { Name = "Feltro", Spec = "1,2mm",                  Type = "Corte", Velocity = 50, Power = 20},
        new Material { Name = "Feltro", Spec = "3mm",                    Type = "Corte", Velocity = 22, Power = 25},
        new Material { Name = "Feltro",                                  Type = "Contorno", Velocity = 50, Power = 7},
        new Material { Name = "Feltro",                                  Type = "Preenchimento", Velocity = 100, Power = 5},
        new Material { Name = "Papel", Spec = "90g",                     Type = "Corte", Velocity = 50, Power = 10},
        new Material { Name = "Papel", Spec = "120g",                    Type = "Corte", Velocity = 45, Power = 10},
        new Material { Name = "Papel", Spec = "180g",                    Type = "Corte", Velocity = 30, Power = 10},
        new Material { Name = "Papel", Spec = "250g",                    Type = "Corte", Velocity = 15, Power = 10},
        new Material { Name = "Papel", Spec = "90g",                     Type = "Contorno", Velocity = 20, Power = 8},
        new Material { Name = "Papel", Spec = "90g",                     Type = "Preenchimento", Velocity = 100, Power = 15},
        new Material { Name = "XPS", Spec = "5mm",                       Type = "Corte", Velocity = 18, Power = 25},
        new Material { Name = "Petg", Spec = "0,5mm",                    Type = "Corte", Velocity = 12, Power = 50},
        new Material { Name = "Acetato", Spec = "1mm",                   Type = "Corte", Velocity = 18, Power = 30},
        new Material { Name = "Couro ecológico (PU)", Spec = "0,5mm",    Type = "Corte", Velocity = 40, Power = 15},
        new Material { Name = "Couro ecológico (PU)",                    Type = "Contorno", Velocity = 40, Power = 0.5},
        new Material { Name = "Couro ecológico (PU)",                    Type = "Preenchimento", Velocity = 100, Power = 0.1},
        new Material { Name = "Bambu", Spec = "3mm",                     Type = "Corte", Velocity = 10, Power = 100},
        new Material { Name = "Bambu", Spec = "5mm",                     Type = "Corte", Velocity = 5, Power = 100},
        new Material { Name = "Bambu",                                   Type = "Contorno", Velocity = 40, Power = 15},
        new Material { Name = "Bambu",                                   Type = "Preenchimento", Velocity = 100, Power = 15},
        new Material { Name = "Compensado Virola", Spec = "2,8mm",       Type = "Corte", Velocity = 12, Power = 100},
        new Material { Name = "Compensado Marfim", Spec = "2,8mm",       Type = "Corte", Velocity = 12, Power = 100},
        new Material { Name = "Compensado Curupixá", Spec = "1,8mm",     Type = "Corte", Velocity = 10, Power = 100},
        new Material { Name = "Compensado Tauari", Spec = "1,8mm",       Type = "Corte", Velocity = 10, Power = 100},
        new Material { Name = "Compensado Amapá", Spec = "1,8mm",        Type = "Corte", Velocity = 10, Power = 100},
        new Material { Name = "Compensado",                              Type = "Preenchimento", Velocity = 100, Power = 15},
        new Material { Name = "Madeira Cumaru", Spec = "2,5mm",          Type = "Corte", Velocity = 12, Power = 100},
        new Material { Name = "Madeira Cumaru",                          Type = "Contorno", Velocity = 40, Power = 20},
        new Material { Name = "Madeira Cumaru",                          Type = "Preenchimento", Velocity = 100, Power = 15},
        new Material { Name = "MDF Pinus", Spec = "3mm",                 Type = "Corte", Velocity = 10, Power = 100},
        new Material { Name = "MDF Pinus", Spec = "6mm",                 Type = "Corte", Velocity = 3, Power = 100},
        new Material { Name = "MDF Pinus",                               Type = "Contorno", Velocity = 40, Power = 20},
        new Material { Name = "MDF Pinus",                               Type = "Preenchimento", Velocity = 100, Power = 15},
        new Material { Name = "Balsa", Spec = "1,5mm",                   Type = "Corte", Velocity = 60, Power = 40},
        new Material { Name = "Balsa",                                   Type = "Contorno", Velocity = 40, Power = 15},
        new Material { Name = "Balsa",                                   Type = "Preenchimento", Velocity = 100, Power = 15},
        new Material { Name = "Papel Couro",                             Type = "Contorno", Velocity = 40, Power = 15},
        new Material { Name = "Papel Couro",                             Type = "Preenchimento", Velocity = 100, Power = 10},
        new Material { Name = "Horller", Spec = "1,8mm",                 Type = "Corte", Velocity = 12, Power = 100},
        new Material { Name = "Horller", Spec = "2mm",                   Type = "Corte", Velocity = 10, Power = 100},
        new Material { Name = "Horller", Spec = "3mm",                   Type = "Corte", Velocity = 7, Power = 100},
        new Material { Name = "Horller",                                 Type = "Vinco", Velocity = 30, Power = 100},
        new Material { Name = "Horller",                                 Type = "Contorno", Velocity = 40, Power = 10},
        new Material { Name = "Horller",                                 Type = "Preenchimento", Velocity = 100, Power = 10},
        new Material { Name = "Tecido", Spec = "Organza",                Type = "Corte", Velocity = 40, Power = 12},
        new Material { Name = "Tecido", Spec = "Cetim",                  Type = "Corte", Velocity = 45, Power = 8},
        new Material { Name = "Borracha carimbo laranja", Spec = "2,2mm", Type = "Corte", Velocity = 12, Power = 100},
        new Material { Name = "Borracha carimbo laranja",                  Type = "Preenchimento", Velocity = 100, Power = 80},
        new Material { Name = "Borracha carimbo cinza", Spec = "2,2mm",    Type = "Corte", Velocity = 8, Power = 100},
        new Material { Name = "Tábua de madeira",                                Type = "Contorno", Velocity = 50, Power = 15},
        new Material { Name = "Tábua de madeira",                                Type = "Preenchimento", Velocity = 100, Power = 15},
        new Material { Name = "Metal",                                   Type = "Preenchimento", Velocity = 30, Power = 100},
        new Material { Name = "Metal pintado",                           Type = "Preenchimento", Velocity = 100, Power = 20},
        new Material { Name = "Vidro",                                   Type = "Preenchimento", Velocity = 100, Power = 10},
        new Material { Name = "Espelho",                                 Type = "Contorno", Velocity = 100, Power = 10},
        new Material { Name = "Copo Stanley",                            Type = "Preenchimento", Velocity = 150, Power = 70},
        new Material { Name = "Lápis",                                   Type = "Preenchimento", Velocity = 80, Power = 20},
        new Material { Name = "Lápis",                                   Type = "Contorno", Velocity = 30, Power = 10},
    };

    /// <summary>
    /// Table used only for MachineModel.DueFlow2Pro. It has the same Name/Spec/Type rows as the two
    /// DueFlow tables, with its own Velocity and Power values. Like them, it leaves Passes at the
    /// Material initial value.
    /// </summary>
    private static readonly List<Material> DueFlow2ProDefaults = new()
    {
        new Material { Name = "Acrílico", Spec = "2mm",                  Type = "Corte", Velocity = 18, Power = 80},
        new Material { Name = "Acrílico", Spec = "3mm",                  Type = "Corte", Velocity = 15, Power = 80},
        new Material { Name = "Acrílico", Spec = "4mm",                  Type = "Corte", Velocity = 8, Power = 80},
        new Material { Name = "Acrílico", Spec = "6mm",                  Type = "Corte", Velocity = 5, Power = 80},
        new Material { Name = "Acrílico",                                Type = "Preenchimento", Velocity = 100, Power = 3},
        new Material { Name = "EVA", Spec = "1,6mm",                     Type = "Corte", Velocity = 80, Power = 20},
        new Material { Name = "EVA", Spec = "2mm",                       Type = "Corte", Velocity = 50, Power = 20},
        new Material { Name = "EVA", Spec = "8mm",                       Type = "Corte", Velocity = 10, Power = 30},
        new Material { Name = "EVA", Spec = "10mm",                      Type = "Corte", Velocity = 30, Power = 50},
        new Material { Name = "EVA",                                     Type = "Contorno", Velocity = 50, Power = 10},
        new Material { Name = "EVA",                                     Type = "Preenchimento", Velocity = 100, Power = 3},
        new Material { Name = "EVA adesivado c/ Glitter", Spec = "2mm",  Type = "Corte", Velocity = 30, Power = 25},
        new Material { Name = "EVA adesivado", Spec = "1,5mm",           Type = "Corte", Velocity = 36, Power = 20},
        new Material { Name = "EVA c/ Glitter", Spec = "2mm",            Type = "Corte", Velocity = 50, Power = 20},
        new Material { Name = "Feltro", Spec = "1,2mm",                  Type = "Corte", Velocity = 100, Power = 20},
        new Material { Name = "Feltro", Spec = "3mm",                    Type = "Corte", Velocity = 44, Power = 25},
        new Material { Name = "Feltro",                                  Type = "Contorno", Velocity = 100, Power = 7},
        new Material { Name = "Feltro",                                  Type = "Preenchimento", Velocity = 100, Power = 3},
        new Material { Name = "Papel", Spec = "90g",                     Type = "Corte", Velocity = 100, Power = 10},
        new Material { Name = "Papel", Spec = "120g",                    Type = "Corte", Velocity = 90, Power = 10},
        new Material { Name = "Papel", Spec = "180g",                    Type = "Corte", Velocity = 60, Power = 10},
        new Material { Name = "Papel", Spec = "250g",                    Type = "Corte", Velocity = 30, Power = 10},
        new Material { Name = "Papel", Spec = "90g",                     Type = "Contorno", Velocity = 40, Power = 8},
        new Material { Name = "Papel", Spec = "90g",                     Type = "Preenchimento", Velocity = 100, Power = 8},
        new Material { Name = "XPS", Spec = "5mm",                       Type = "Corte", Velocity = 36, Power = 25},
        new Material { Name = "Petg", Spec = "0,5mm",                    Type = "Corte", Velocity = 24, Power = 50},
        new Material { Name = "Acetato", Spec = "1mm",                   Type = "Corte", Velocity = 36, Power = 30},
        new Material { Name = "Couro ecológico (PU)", Spec = "0,5mm",    Type = "Corte", Velocity = 40, Power = 40},
        new Material { Name = "Couro ecológico (PU)",                    Type = "Contorno", Velocity = 20, Power = 3},
        new Material { Name = "Couro ecológico (PU)",                    Type = "Preenchimento", Velocity = 100, Power = 0.8},
        new Material { Name = "Bambu", Spec = "3mm",                     Type = "Corte", Velocity = 20, Power = 100},
        new Material { Name = "Bambu", Spec = "5mm",                     Type = "Corte", Velocity = 10, Power = 100},
        new Material { Name = "Bambu",                                   Type = "Contorno", Velocity = 80, Power = 15},
        new Material { Name = "Bambu",                                   Type = "Preenchimento", Velocity = 100, Power = 8},
        new Material { Name = "Compensado Virola", Spec = "2,8mm",       Type = "Corte", Velocity = 24, Power = 100},
        new Material { Name = "Compensado Marfim", Spec = "2,8mm",       Type = "Corte", Velocity = 24, Power = 100},
        new Material { Name = "Compensado Curupixá", Spec = "1,8mm",     Type = "Corte", Velocity = 20, Power = 100},
        new Material { Name = "Compensado Tauari", Spec = "1,8mm",       Type = "Corte", Velocity = 20, Power = 100},
        new Material { Name = "Compensado Amapá", Spec = "1,8mm",        Type = "Corte", Velocity = 20, Power = 100},
        new Material { Name = "Compensado",                              Type = "Preenchimento", Velocity = 100, Power = 8},
        new Material { Name = "Madeira Cumaru", Spec = "2,5mm",          Type = "Corte", Velocity = 24, Power = 100},
        new Material { Name = "Madeira Cumaru",                          Type = "Contorno", Velocity = 80, Power = 20},
        new Material { Name = "Madeira Cumaru",                          Type = "Preenchimento", Velocity = 100, Power = 8},
        new Material { Name = "MDF Pinus", Spec = "3mm",                 Type = "Corte", Velocity = 20, Power = 100},
        new Material { Name = "MDF Pinus", Spec = "6mm",                 Type = "Corte", Velocity = 6, Power = 100},
        new Material { Name = "MDF Pinus",                               Type = "Contorno", Velocity = 80, Power = 20},
        new Material { Name = "MDF Pinus",                               Type = "Preenchimento", Velocity = 100, Power = 8},
        new Material { Name = "Balsa", Spec = "1,5mm",                   Type = "Corte", Velocity = 100, Power = 25},
        new Material { Name = "Balsa",                                   Type = "Contorno", Velocity = 80, Power = 15},
        new Material { Name = "Balsa",                                   Type = "Preenchimento", Velocity = 100, Power = 8},
        new Material { Name = "Papel Couro",                             Type = "Contorno", Velocity = 80, Power = 15},
        new Material { Name = "Papel Couro",                             Type = "Preenchimento", Velocity = 100, Power = 5},
        new Material { Name = "Horller", Spec = "1,8mm",                 Type = "Corte", Velocity = 24, Power = 100},
        new Material { Name = "Horller", Spec = "2mm",                   Type = "Corte", Velocity = 20, Power = 100},
        new Material { Name = "Horller", Spec = "3mm",                   Type = "Corte", Velocity = 14, Power = 100},
        new Material { Name = "Horller",                                 Type = "Vinco", Velocity = 60, Power = 100},
        new Material { Name = "Horller",                                 Type = "Contorno", Velocity = 80, Power = 10},
        new Material { Name = "Horller",                                 Type = "Preenchimento", Velocity = 100, Power = 5},
        new Material { Name = "Tecido", Spec = "Organza",                Type = "Corte", Velocity = 80, Power = 12},
        new Material { Name = "Tecido", Spec = "Cetim",                  Type = "Corte", Velocity = 80, Power = 9},
        new Material { Name = "Borracha carimbo laranja", Spec = "2,2mm", Type = "Corte", Velocity = 24, Power = 100},
        new Material { Name = "Borracha carimbo laranja",                  Type = "Preenchimento", Velocity = 100, Power = 40},
        new Material { Name = "Borracha carimbo cinza", Spec = "2,2mm",    Type = "Corte", Velocity = 16, Power = 100},
        new Material { Name = "Tábua de madeira",                                Type = "Contorno", Velocity = 100, Power = 15},
        new Material { Name = "Tábua de madeira",                                Type = "Preenchimento", Velocity = 200, Power = 15},
        new Material { Name = "Metal",                                   Type = "Preenchimento", Velocity = 60, Power = 100},
        new Material { Name = "Metal pintado",                           Type = "Preenchimento", Velocity = 100, Power = 10},
        new Material { Name = "Vidro",                                   Type = "Preenchimento", Velocity = 100, Power = 5},
        new Material { Name = "Espelho",                                 Type = "Contorno", Velocity = 100, Power = 5},
        new Material { Name = "Copo Stanley",                            Type = "Preenchimento", Velocity = 150, Power = 35},
        new Material { Name = "Lápis",                                   Type = "Preenchimento", Velocity = 80, Power = 10},
        new Material { Name = "Lápis",                                   Type = "Contorno", Velocity = 30, Power = 8},
    };

    /// <summary>
    /// Table used only for MachineModel.RalneLin. Here Spec often packs thickness and colour into
    /// one comma-separated string, such as "2mm, Preto". Import matching compares Spec as an exact
    /// string, so an incoming "2mm,Preto" would not match and would be added as a new preset.
    /// Passes is set only on some rows.
    /// </summary>
    private static readonly List<Material> RalneLinDefaults = new()
    {
        new Material { Name = "Acrílico", Spec = "Preto",                Type = "Preenchimento", Velocity = 150, Power = 30},
        new Material { Name = "Acrílico", Spec = "Cinza escuro",         Type = "Preenchimento", Velocity = 150, Power = 60},
        new Material { Name = "Acrílico", Spec = "Vermelho",             Type = "Preenchimento", Velocity = 150, Power = 80},
        new Material { Name = "Acrílico", Spec = "Preto",                Type = "Contorno", Velocity = 40, Power = 30},
        new Material { Name = "Acrílico", Spec = "Cinza escuro",         Type = "Contorno", Velocity = 40, Power = 30},
        new Material { Name = "Acrílico", Spec = "Vermelho",             Type = "Contorno", Velocity = 40, Power = 30},
        new Material { Name = "Acrílico", Spec = "2mm, Preto",           Type = "Corte", Velocity = 5, Power = 100, Passes = 3},
        new Material { Name = "Acrílico", Spec = "2mm, Cinza escuro",    Type = "Corte", Velocity = 5, Power = 100, Passes = 4},
        new Material { Name = "Acrílico", Spec = "2mm, Vermelho",        Type = "Corte", Velocity = 5, Power = 100, Passes = 5},

        new Material { Name = "Horller", Spec = "2mm",                   Type = "Corte", Velocity = 14, Power = 100, Passes = 2},
        new Material { Name = "Horller", Spec = "2mm",                   Type = "Vinco", Velocity = 14, Power = 60},
        new Material { Name = "Horller",                                 Type = "Contorno", Velocity = 40, Power = 20},
        new Material { Name = "Horller",                                 Type = "Preenchimento", Velocity = 150, Power = 30},

        new Material { Name = "EVA", Spec = "1,2mm, Vermelho",           Type = "Corte", Velocity = 60, Power = 60},
        new Material { Name = "EVA", Spec = "1,2mm, Preto com glitter",  Type = "Corte", Velocity = 40, Power = 60},
        new Material { Name = "EVA", Spec = "2mm, Rosa claro",           Type = "Corte", Velocity = 60, Power = 80, Passes = 4},
        new Material { Name = "EVA", Spec = "Vermelho",                  Type = "Contorno", Velocity = 40, Power = 3},
        new Material { Name = "EVA", Spec = "Rosa claro",                Type = "Contorno", Velocity = 40, Power = 30},
        new Material { Name = "EVA", Spec = "Vermelho",                  Type = "Preenchimento", Velocity = 300, Power = 10},
        new Material { Name = "EVA", Spec = "Rosa claro",                Type = "Preenchimento", Velocity = 150, Power = 50},

        new Material { Name = "MDF", Spec = "Cru", Type = "Preenchimento", Velocity = 150, Power = 50},
        new Material { Name = "MDF", Spec = "Cru", Type = "Contorno", Velocity = 20, Power = 40},
        new Material { Name = "MDF", Spec = "3mm, Cru",                  Type = "Corte", Velocity = 8, Power = 100, Passes = 3},

        new Material { Name = "Papel Couro", Spec = "3mm"              , Type = "Corte", Velocity = 100, Power = 2, Passes = 2},
        new Material { Name = "Papel Couro",                             Type = "Contorno", Velocity = 20, Power = 40},
        new Material { Name = "Papel Couro",                             Type = "Preenchimento", Velocity = 50, Power = 150},
        new Material { Name = "Papel", Spec = "120g, Kraft ou colorido", Type = "Corte", Velocity = 50, Power = 40},
        new Material { Name = "Papel", Spec = "180g, Kraft ou colorido", Type = "Corte", Velocity = 65, Power = 50},
        new Material { Name = "Papel", Spec = "180g, Kraft ou colorido", Type = "Contorno", Velocity = 50, Power = 20},
        new Material { Name = "Papel", Spec = "180g, Kraft ou colorido", Type = "Preenchimento", Velocity = 200, Power = 60},
        new Material { Name = "XPS", Spec = "3mm",                       Type = "Corte", Velocity = 80, Power = 40, Passes = 6},
        new Material { Name = "XPS",                                     Type = "Contorno", Velocity = 20, Power = 40},
        new Material { Name = "Compensado", Spec = "3mm, Amapá",         Type = "Corte", Velocity = 8, Power = 100, Passes = 2},
        new Material { Name = "Compensado",                              Type = "Contorno", Velocity = 50, Power = 10},
        new Material { Name = "Compensado",                              Type = "Preenchimento", Velocity = 150, Power = 50},
        new Material { Name = "Sintético PU", Spec = "1mm, Bege",        Type = "Corte", Velocity = 80, Power = 18},
        new Material { Name = "Sintético PU", Spec = "1mm, Marrom escuro", Type = "Corte", Velocity = 80, Power = 25},
        new Material { Name = "Sintético PU", Spec = "Bege",             Type = "Contorno", Velocity = 3, Power = 40},
        new Material { Name = "Sintético PU", Spec = "Bege",             Type = "Preenchimento", Velocity = 100, Power = 10},
        new Material { Name = "Feltro", Spec = "1mm, Rosa claro",        Type = "Corte", Velocity = 18, Power = 80},
        new Material { Name = "Feltro", Spec = "2mm, Azul escuro",        Type = "Corte", Velocity = 15, Power = 80},
        new Material { Name = "Feltro", Spec = "Azul escuro",             Type = "Contorno", Velocity = 40, Power = 30},
        new Material { Name = "Feltro",                                  Type = "Contorno", Velocity = 100, Power = 30},
        new Material { Name = "*Caneta", Spec = "Metal pintado",         Type = "Preenchimento", Velocity = 100, Power = 100},
        new Material { Name = "*Cuia", Spec = "Porongo",                 Type = "Preenchimento", Velocity = 200, Power = 50},
        new Material { Name = "Alumínio", Spec = "Alumínio",                     Type = "Preenchimento", Velocity = 60, Power = 100},
        new Material { Name = "*Caneca", Spec = "Inox",                  Type = "Preenchimento", Velocity = 100, Power = 100},
        new Material { Name = "Abridor Stanley", Spec = "Inox",                  Type = "Preenchimento", Velocity = 100, Power = 100},
        new Material { Name = "Copo Stanley", Spec = "Exceto cores claras", Type = "Preenchimento", Velocity = 70, Power = 100},
        new Material { Name = "*Couro", Spec = "Natural, marrom escuro", Type = "Preenchimento", Velocity = 60, Power = 50},
        new Material { Name = "*Couro", Spec = "Natural, marrom escuro", Type = "Contorno", Velocity = 5, Power = 50},
        new Material { Name = "Couro", Spec = "1,2mm, Natural, marrom escuro", Type = "Corte", Velocity = 10, Power = 100, Passes = 2},
    };

    /// <summary>
    /// Table used only for MachineModel.RalneLinPro. It is close to RalneLinDefaults, but it has no
    /// Horller "Vinco" row and no Compensado "Contorno" row, and many Velocity and Power values
    /// differ.
    /// </summary>
    private static readonly List<Material> RalneLinProDefaults = new()
    {
        new Material { Name = "Acrílico", Spec = "Preto",                Type = "Preenchimento", Velocity = 150, Power = 20},
        new Material { Name = "Acrílico", Spec = "Cinza escuro",         Type = "Preenchimento", Velocity = 150, Power = 50},
        new Material { Name = "Acrílico", Spec = "Vermelho",             Type = "Preenchimento", Velocity = 150, Power = 75},
        new Material { Name = "Acrílico", Spec = "Preto",                Type = "Contorno", Velocity = 50, Power = 30},
        new Material { Name = "Acrílico", Spec = "Cinza escuro",         Type = "Contorno", Velocity = 45, Power = 30},
        new Material { Name = "Acrílico", Spec = "Vermelho",             Type = "Contorno", Velocity = 45, Power = 30},
        new Material { Name = "Acrílico", Spec = "2mm, Preto",           Type = "Corte", Velocity = 8, Power = 100, Passes = 3},
        new Material { Name = "Acrílico", Spec = "2mm, Cinza escuro",    Type = "Corte", Velocity = 8, Power = 100, Passes = 4},
        new Material { Name = "Acrílico", Spec = "2mm, Vermelho",        Type = "Corte", Velocity = 8, Power = 100, Passes = 5},

        new Material { Name = "Horller", Spec = "2mm",                   Type = "Corte", Velocity = 16, Power = 100, Passes = 2},
        new Material { Name = "Horller",                                 Type = "Contorno", Velocity = 50, Power = 20},
        new Material { Name = "Horller",                                 Type = "Preenchimento", Velocity = 150, Power = 20},

        new Material { Name = "EVA", Spec = "1,2mm, Vermelho",           Type = "Corte", Velocity = 60, Power = 35},
        new Material { Name = "EVA", Spec = "1,2mm, Preto com glitter",  Type = "Corte", Velocity = 65, Power = 40},
        new Material { Name = "EVA", Spec = "2mm, Rosa claro",           Type = "Corte", Velocity = 80, Power = 45, Passes = 4},
        new Material { Name = "EVA", Spec = "Vermelho",                  Type = "Contorno", Velocity = 3, Power = 30},
        new Material { Name = "EVA", Spec = "Rosa claro",                Type = "Contorno", Velocity = 30, Power = 30},
        new Material { Name = "EVA", Spec = "Vermelho",                  Type = "Preenchimento", Velocity = 300, Power = 10},
        new Material { Name = "EVA", Spec = "Rosa claro",                Type = "Preenchimento", Velocity = 150, Power = 50},

        new Material { Name = "MDF", Spec = "Cru", Type = "Preenchimento", Velocity = 150, Power = 40},
        new Material { Name = "MDF", Spec = "Cru", Type = "Contorno", Velocity = 30, Power = 40},
        new Material { Name = "MDF", Spec = "3mm, Cru",                  Type = "Corte", Velocity = 10, Power = 100, Passes = 2},

        new Material { Name = "Papel Couro", Spec = "3mm"              , Type = "Corte", Velocity = 100, Power = 2, Passes = 2},
        new Material { Name = "Papel Couro",                             Type = "Contorno", Velocity = 20, Power = 40},
        new Material { Name = "Papel Couro",                             Type = "Preenchimento", Velocity = 50, Power = 150},
        new Material { Name = "Papel", Spec = "120g, Kraft ou colorido", Type = "Corte", Velocity = 50, Power = 40},
        new Material { Name = "Papel", Spec = "180g, Kraft ou colorido", Type = "Corte", Velocity = 65, Power = 50},
        new Material { Name = "Papel", Spec = "180g, Kraft ou colorido", Type = "Contorno", Velocity = 50, Power = 20},
        new Material { Name = "Papel", Spec = "180g, Kraft ou colorido", Type = "Preenchimento", Velocity = 200, Power = 60},
        new Material { Name = "XPS", Spec = "3mm",                       Type = "Corte", Velocity = 80, Power = 40, Passes = 6},
        new Material { Name = "XPS",                                     Type = "Contorno", Velocity = 20, Power = 40},
        new Material { Name = "Compensado", Spec = "3mm, Amapá",         Type = "Corte", Velocity = 8, Power = 100, Passes = 2},
        new Material { Name = "Compensado",                              Type = "Preenchimento", Velocity = 150, Power = 50},
        new Material { Name = "Sintético PU", Spec = "1mm, Bege",        Type = "Corte", Velocity = 80, Power = 18},
        new Material { Name = "Sintético PU", Spec = "1mm, Marrom escuro", Type = "Corte", Velocity = 80, Power = 25},
        new Material { Name = "Sintético PU", Spec = "Bege",             Type = "Contorno", Velocity = 3, Power = 40},
        new Material { Name = "Sintético PU", Spec = "Bege",             Type = "Preenchimento", Velocity = 100, Power = 10},
        new Material { Name = "Feltro", Spec = "1mm, Rosa claro",        Type = "Corte", Velocity = 80, Power = 18},
        new Material { Name = "Feltro", Spec = "2mm, Azul escuro",        Type = "Corte", Velocity = 80, Power = 15},
        new Material { Name = "Feltro", Spec = "Azul escuro",             Type = "Contorno", Velocity = 30, Power = 40},
        new Material { Name = "Feltro",                                  Type = "Contorno", Velocity = 100, Power = 30},
        new Material { Name = "*Caneta", Spec = "Metal pintado",         Type = "Preenchimento", Velocity = 100, Power = 100},
        new Material { Name = "*Cuia", Spec = "Porongo",                 Type = "Preenchimento", Velocity = 200, Power = 50},
        new Material { Name = "Alumínio", Spec = "Alumínio",                     Type = "Preenchimento", Velocity = 60, Power = 100},
        new Material { Name = "*Caneca", Spec = "Inox",                  Type = "Preenchimento", Velocity = 100, Power = 100},
        new Material { Name = "Abridor Stanley", Spec = "Inox",                  Type = "Preenchimento", Velocity = 100, Power = 100},
        new Material { Name = "Copo Stanley", Spec = "Exceto cores claras", Type = "Preenchimento", Velocity = 70, Power = 100},
        new Material { Name = "*Couro", Spec = "Natural, marrom escuro", Type = "Preenchimento", Velocity = 60, Power = 50},
        new Material { Name = "*Couro", Spec = "Natural, marrom escuro", Type = "Contorno", Velocity = 5, Power = 50},
        new Material { Name = "Couro", Spec = "1,2mm, Natural, marrom escuro", Type = "Corte", Velocity = 10, Power = 100, Passes = 2},

    };

    /// <summary>
    /// Table used only for MachineModel.RalneLinMini. Mostly "Preenchimento" rows with Passes set
    /// to 1, plus one "Corte" row with six passes.
    /// </summary>
    private static readonly List<Material> RalneLinMiniDefaults = new()
    {
        new Material { Name = "Madeira Amapá", Type = "Preenchimento", Velocity = 600, Power = 70, Passes = 1},
        new Material { Name = "Madeira Balsa", Type = "Preenchimento", Velocity = 300, Power = 80, Passes = 1},
        new Material { Name = "Madeira Bambu", Type = "Preenchimento", Velocity = 600, Power = 20, Passes = 1},
        new Material { Name = "Madeira Cumaru", Type = "Preenchimento", Velocity = 500, Power = 70, Passes = 1},
        new Material { Name = "Alumínio com aditivo", Type = "Preenchimento", Velocity = 600, Power = 100, Passes = 1},
        new Material { Name = "Faca de aço com aditivo", Type = "Preenchimento", Velocity = 60, Power = 100, Passes = 1},

        new Material { Name = "Sintético PU", Spec = "Escuro", Type = "Preenchimento", Velocity = 600, Power = 50, Passes = 1},
        new Material { Name = "Sintético PU", Spec = "1mm, Escuro", Type = "Corte", Velocity = 100, Power = 80, Passes = 6},

        new Material { Name = "Acrílico", Spec = "Preto", Type = "Preenchimento", Velocity = 600, Power = 20, Passes = 1},
        new Material { Name = "EVA", Spec = "Escuro", Type = "Preenchimento", Velocity = 200, Power = 20, Passes = 1},
        new Material { Name = "Papel", Spec = "180g, Kraft ou colorido", Type = "Preenchimento", Velocity = 200, Power = 5, Passes = 1},
        new Material { Name = "*Couro", Spec = "Natural, marrom escuro", Type = "Preenchimento", Velocity = 100, Power = 20, Passes = 1},
    };

    /// <summary>
    /// Static initializers run in textual order, so this line executes after every table above is
    /// already filled in. If this field is moved above the tables, BuildPlaceholderDefaults would
    /// read null lists and the type initializer would fail.
    /// </summary>
    private static readonly Dictionary<MachineModel, List<Material>> DefaultsByModel = BuildPlaceholderDefaults();

    /// <summary>
    /// The single source of truth for this instance. The lists inside are the same objects returned
    /// by GetMaterials, and Save serializes exactly this object. Load may replace it with a freshly
    /// deserialized store.
    /// </summary>
    private MaterialsStore _store = new();

    /// <summary>
    /// Load never throws: any failure leaves an empty store. The first later call that seeds or
    /// changes data then writes that empty-based store over the existing file.
    /// </summary>
    public MaterialsManager() => Load();

    /// <summary>
    /// Seeds the model on first use, which also writes the file. It returns the stored list itself,
    /// not a copy. Changing a returned Material's properties therefore changes stored state, but
    /// that change reaches disk only when some later call runs Save.
    /// </summary>
    public IReadOnlyList<Material> GetMaterials(MachineModel model) => GetOrSeedMaterials(model);

    /// <summary>
    /// Returns new clones on every call, so callers may change them freely. Clone does not copy Id,
    /// Status or Baseline, so these items are not tied to any stored preset. MachineModel.None has
    /// no entry in DefaultsByModel and gets an empty list.
    /// </summary>
    public IReadOnlyList<Material> GetFactoryDefaults(MachineModel model) =>
        (DefaultsByModel.TryGetValue(model, out var defaults) ? defaults : new())
            .Select(Clone).ToList();

    /// <summary>
    /// Central entry point used by every public method. It seeds a model's list from its defaults
    /// exactly once over the file's lifetime, then hands back the live list. Deleting or editing
    /// seeded presets is therefore permanent, because reopening the model never seeds it again.
    /// </summary>
    private List<Material> GetOrSeedMaterials(MachineModel model)
    {
        // The enum member name is the storage key in both dictionaries of the JSON file. Renaming
        // an enum member orphans its saved presets and causes the renamed model to be seeded again
        // from scratch.
        var key = model.ToString();
        // HashSet.Add returns true only when the key was not already present, so this branch runs
        // on the first request for a model and never again. This holds after a reload too, because
        // SeededModels is saved.
        if (_store.SeededModels.Add(key))
        {
            // An entry can already exist without the model being marked as seeded, for example
            // after loading the old file format. The defaults are then appended after the presets
            // that were already there.
            if (!_store.Materials.TryGetValue(key, out var list))
                list = _store.Materials[key] = new List<Material>();
            // Each seeded copy gets its own new Guid, so ids differ between models and between
            // runs that seed again. Baseline is a separate clone, which keeps it unaffected by
            // later edits to the preset's own fields.
            foreach (var d in (DefaultsByModel.TryGetValue(model, out var defaults) ? defaults : new()))
                list.Add(new Material
                {
                    Id = Guid.NewGuid(),
                    Name = d.Name, Spec = d.Spec, Type = d.Type,
                    Velocity = d.Velocity, Power = d.Power,
                    QPulseUs = d.QPulseUs, Passes = d.Passes,
                    Status = MaterialStatus.Default,
                    Baseline = Clone(d),
                });
            // Written immediately so the seeded ids and the SeededModels entry persist. Otherwise
            // a restart would seed again with new ids.
            Save();
        }
        // After seeding, the key is always present, so the stored list is returned. The fallback
        // applies only when a model was marked as seeded in an earlier session but has no
        // Materials entry.
        return _store.Materials.TryGetValue(key, out var result) ? result : new();
    }

    /// <summary>
    /// Builds the per-model factory defaults once for the whole process. Every enum value except
    /// None gets its own cloned list, so no two models share the same Material objects, and the
    /// static tables themselves are never handed out.
    /// </summary>
    private static Dictionary<MachineModel, List<Material>> BuildPlaceholderDefaults()
    {
        // Keyed by the enum value rather than its string, unlike MaterialsStore. Lookups through
        // DefaultsByModel therefore do not depend on enum names.
        var result = new Dictionary<MachineModel, List<Material>>();
        // Every model in the enum gets an entry, so adding a new enum member automatically gives
        // it a fallback table through GetMachineType without any change here.
        foreach (MachineModel model in Enum.GetValues<MachineModel>())
        {
            // None gets no defaults. GetFactoryDefaults and seeding both fall back to an empty
            // list for it.
            if (model == MachineModel.None) continue;
            // Six models are matched by name. Any other model is routed by GetMachineType:
            // DueLaser, DueLaserR2 and DueLaserT1 get GalvoDefaults, and everything else gets
            // CartesianDefaults.
            var defaults = model switch
            {
                MachineModel.DueFlow     => DueFlowDefaults,
                MachineModel.DueFlow2    => DueFlow2Defaults,
                MachineModel.DueFlow2Pro => DueFlow2ProDefaults,
                MachineModel.RalneLin    => RalneLinDefaults,
                MachineModel.RalneLinPro => RalneLinProDefaults,
                MachineModel.RalneLinMini=> RalneLinMiniDefaults,
                _ => GetMachineType(model) == MachineType.Galvo ? GalvoDefaults : CartesianDefaults
            };
            // Cloning here means the Galvo and Cartesian tables, each shared by several models,
            // turn into separate object lists per model.
            result[model] = defaults.Select(Clone).ToList();
        }
        // Lists inside this dictionary are only read afterwards. Callers get clones through
        // GetFactoryDefaults and through seeding, never these objects.
        return result;
    }

    /// <summary>
    /// Copies the seven value fields only: Name, Spec, Type, Velocity, Power, QPulseUs and Passes.
    /// Id, Status and Baseline are left at their initial values. ValuesEqual compares the same
    /// seven fields, so a clone always compares equal to its source.
    /// </summary>
    private static Material Clone(Material m) => new Material
    {
        Name = m.Name, Spec = m.Spec, Type = m.Type,
        Velocity = m.Velocity, Power = m.Power,
        QPulseUs = m.QPulseUs, Passes = m.Passes,
    };

    /// <summary>
    /// The list keeps the caller's own Material instance, not a copy. Any later change the caller
    /// makes to that object shows up in the store and is written by the next Save.
    /// </summary>
    public void Add(MachineModel model, Material material)
    {
        // Seeding first means the first Add for a fresh model still gets the model's defaults
        // placed ahead of the new preset.
        var list = GetOrSeedMaterials(model);
        // Any Id the caller set is overwritten, so Add can never collide with an existing id, even
        // when the same object is passed twice.
        material.Id = Guid.NewGuid();
        // Created marks a user preset. RecomputeStatus keeps it Created for its whole life because
        // Baseline stays null.
        material.Status = MaterialStatus.Created;
        // Without a Baseline, RestoreDefault returns false for this preset.
        material.Baseline = null;
        // No duplicate check is made on Name, Spec or Type here. Import's match, by contrast,
        // would treat a duplicate as an existing entry.
        list.Add(material);
        // Saves the whole store, not just this model.
        Save();
    }

    /// <summary>
    /// Copies the seven value fields from edited onto the stored preset with the given id. The
    /// edited object's Id, Status and Baseline are ignored, so callers may pass a clone or a
    /// freshly built Material.
    /// </summary>
    public void Update(MachineModel model, Guid id, Material edited)
    {
        // Seeding runs even for an update, so calling Update on a never-opened model first seeds
        // and saves it, and then almost certainly finds no matching id.
        var m = GetOrSeedMaterials(model).FirstOrDefault(m => m.Id == id);
        // An unknown id is a silent no-op with no save and no signal to the caller.
        if (m is null) return;
        // Name, Spec and Type may change here, unlike in Import. A renamed preset can then be
        // matched by a later Import under its new key.
        m.Name = edited.Name; m.Spec = edited.Spec; m.Type = edited.Type;
        m.Velocity = edited.Velocity; m.Power = edited.Power;
        m.QPulseUs = edited.QPulseUs; m.Passes = edited.Passes;
        // Status follows the values rather than the edit action. For example, changing a Default
        // preset's Power from 80 to 90 makes it Edited, and changing it back to 80 makes it
        // Default again. A Created preset stays Created.
        m.Status = RecomputeStatus(m);
        // Saved even if nothing actually changed.
        Save();
    }

    /// <summary>
    /// Removes the preset with the given id from the model's list. A removed default never comes
    /// back through seeding, because the model is already in SeededModels. It can be re-added only
    /// through Import or Add using GetFactoryDefaults.
    /// </summary>
    public void Delete(MachineModel model, Guid id)
    {
        // Seeding runs first, for the same reason as in Update.
        var list = GetOrSeedMaterials(model);
        // Ids are unique per list because every insertion path assigns a new Guid. FindIndex
        // therefore finds at most one real match.
        var idx = list.FindIndex(m => m.Id == id);
        // An unknown id is a silent no-op and does not save.
        if (idx < 0) return;
        // Removal keeps the order of the remaining presets.
        list.RemoveAt(idx);
        // Only a successful removal reaches this save.
        Save();
    }

    /// <summary>
    /// Puts a seeded or imported-as-default preset back to its Baseline values. Returns false when
    /// the id is not found or the preset has no Baseline, which covers every preset created through
    /// Add or a non-default Import.
    /// </summary>
    public bool RestoreDefault(MachineModel model, Guid id)
    {
        // The null-conditional on the next line covers both the missing-id case and the
        // missing-Baseline case with one check.
        var m = GetOrSeedMaterials(model).FirstOrDefault(m => m.Id == id);
        // Returning before Save means a failed restore does not touch the file.
        if (m?.Baseline is null) return false;
        // Name, Spec and Type are restored too, so a preset renamed through Update gets its
        // factory key back. Baseline itself is only read, not replaced, so the preset can be
        // edited and restored again later.
        m.Name = m.Baseline.Name; m.Spec = m.Baseline.Spec; m.Type = m.Baseline.Type;
        m.Velocity = m.Baseline.Velocity; m.Power = m.Baseline.Power;
        m.QPulseUs = m.Baseline.QPulseUs; m.Passes = m.Baseline.Passes;
        // Set directly rather than through RecomputeStatus. The values were just copied from
        // Baseline, so RecomputeStatus would also give Default.
        m.Status = MaterialStatus.Default;
        // Saved before reporting success, so true means the change was at least attempted on disk.
        // Save swallows write errors.
        Save();
        // Callers use this result to tell a real restore apart from the no-op case.
        return true;
    }

    /// <summary>
    /// Merges a batch of presets into a model's list and reports how many were appended and how
    /// many existing entries were overwritten. With replaceExisting false every incoming item is
    /// appended. With isFactoryDefault true the incoming values also become the new Baseline, and
    /// new items are marked Default instead of Created.
    /// </summary>
    public (int Added, int Updated) Import(MachineModel model, IReadOnlyList<Material> incoming, bool replaceExisting, bool isFactoryDefault = false)
    {
        // Seeding happens before merging, so a first import into a fresh model also sees the
        // model's defaults as candidates to overwrite.
        var list = GetOrSeedMaterials(model);
        // Each incoming item adds 1 to exactly one of these, so added + updated always equals
        // incoming.Count.
        int added = 0, updated = 0;
        // The incoming items are never stored themselves. Matches copy values out of them and new
        // entries are fresh objects, so the caller keeps sole ownership of the incoming list.
        foreach (var m in incoming)
        {
            // The match key is the exact Name, Type and Spec strings, case-sensitive, with an
            // unset Spec matching only an unset Spec. Items appended earlier in this same loop are
            // already in the list, so a repeated key later in the batch counts as updated, not
            // added.
            var existing = replaceExisting
                ? list.FirstOrDefault(x => x.Name == m.Name && x.Type == m.Type && x.Spec == m.Spec)
                : null;
            // Only the first preset with a matching key is updated. Other presets that share the
            // key keep their values.
            if (existing is not null)
            {
                // Name, Spec and Type are not copied because they already equal the incoming
                // item's by the match.
                existing.Velocity = m.Velocity; existing.Power = m.Power;
                existing.QPulseUs = m.QPulseUs; existing.Passes = m.Passes;
                // Replacing Baseline turns the imported values into the new factory reference for
                // this preset. The recomputation below then yields Default, even for a preset that
                // had been Created by the user.
                if (isFactoryDefault)
                    existing.Baseline = Clone(m);
                // Without isFactoryDefault, an overwritten seeded preset becomes Edited unless the
                // imported values happen to equal its Baseline. For example, importing Power 80
                // onto a Default preset whose Baseline Power is 80 leaves it Default.
                existing.Status = RecomputeStatus(existing);
                updated++;
            }
            else
            {
                // New entries get a new Guid like every other insertion path. A factory-default
                // import gets its own Baseline clone, so later edits to this preset do not change
                // its reference values.
                list.Add(new Material
                {
                    Id = Guid.NewGuid(),
                    Name = m.Name, Spec = m.Spec, Type = m.Type,
                    Velocity = m.Velocity, Power = m.Power,
                    QPulseUs = m.QPulseUs, Passes = m.Passes,
                    Status = isFactoryDefault ? MaterialStatus.Default : MaterialStatus.Created,
                    Baseline = isFactoryDefault ? Clone(m) : null,
                });
                // Counts a new entry. With replaceExisting false, every incoming item lands here.
                added++;
            }
        }
        // One save for the whole batch, called even when incoming is empty.
        Save();
        // Returned as a named tuple. For example, importing three items where one matches an
        // existing key returns (2, 1) when replaceExisting is true, and (3, 0) when it is false.
        return (added, updated);
    }

    /// <summary>
    /// Derives status from data alone. No Baseline means Created, values different from Baseline
    /// mean Edited, and identical values mean Default. Update and Import use this, so a preset
    /// edited back to its factory values becomes Default again.
    /// </summary>
    private static MaterialStatus RecomputeStatus(Material m)
    {
        // Checked first so that user presets never turn into Default, whatever their values.
        if (m.Baseline is null) return MaterialStatus.Created;
        // Any single difference among the seven compared fields is enough to mark the preset as
        // Edited.
        if (!ValuesEqual(m, m.Baseline)) return MaterialStatus.Edited;
        // Reached only when the preset has a Baseline and all compared fields equal it.
        return MaterialStatus.Default;
    }

    /// <summary>
    /// Compares the same seven fields that Clone copies, with ordinal string equality, and ignores
    /// Id, Status and Baseline. Power is a double, and Equals treats two NaN values as equal, where
    /// == would not.
    /// </summary>
    private static bool ValuesEqual(Material a, Material b) =>
        a.Name == b.Name && a.Spec == b.Spec && a.Type == b.Type &&
        a.Velocity.Equals(b.Velocity) && a.Power.Equals(b.Power) &&
        a.QPulseUs.Equals(b.QPulseUs) && a.Passes == b.Passes;

    /// <summary>
    /// Replaces _store with the file content when the file exists and parses. A missing file keeps
    /// the empty store set by the field initializer. Any parse, shape or read error resets the
    /// store to empty and never reaches the caller.
    /// </summary>
    private void Load()
    {
        // The catch covers unreadable files, malformed JSON, and a root that is not an object. On
        // a non-object root, TryGetProperty throws and ends up in the catch.
        try
        {
            // A first run has no file. The empty store then makes every model seed on first
            // access, and the first seed creates the file.
            if (!File.Exists(CaminhosArquivos.Materials)) return;
            // The whole file is read into memory because it is parsed twice: once as a
            // JsonDocument to detect the shape, and once to deserialize.
            var json = File.ReadAllText(CaminhosArquivos.Materials);
            // New format: { "Materials": {...}, "SeededModels": [...] }
            // Old format: plain dictionary — treat as Materials only, empty SeededModels (re-seeds once)
            using var doc = JsonDocument.Parse(json);
            // Both property names must be present with this exact casing. Save writes them under
            // the C# property names, so files written by this class always take this branch.
            if (doc.RootElement.TryGetProperty("Materials", out _) &&
                doc.RootElement.TryGetProperty("SeededModels", out _))
            {
                // Default serializer options, as used by Save, so property names round-trip. A
                // literal null JSON document falls back to an empty store.
                _store = JsonSerializer.Deserialize<MaterialsStore>(json) ?? new MaterialsStore();
            }
            else
            {
                // Any object that lacks either property is read as the old format. If it is not a
                // dictionary of string to Material lists, deserialization throws and the catch
                // leaves an empty store.
                var old = JsonSerializer.Deserialize<Dictionary<string, List<Material>>>(json) ?? new();
                // SeededModels stays empty, so each model found here gets its defaults appended
                // after its old presets the next time it is requested.
                _store = new MaterialsStore { Materials = old };
            }
        }
        catch { _store = new MaterialsStore(); }
    }

    /// <summary>
    /// Serializes the entire store and overwrites the file each time; there is no partial or
    /// per-model write. Every mutator ends here.
    /// </summary>
    private void Save()
    {
        // Write failures such as a missing folder, a locked file or denied access are swallowed.
        // Memory then holds the change while the file keeps its previous content, and no caller is
        // told.
        try
        {
            // Serialized with default naming and indentation. Load relies on the default names
            // Materials and SeededModels to recognise the current format.
            var json = JsonSerializer.Serialize(_store, new JsonSerializerOptions { WriteIndented = true });
            // WriteAllText creates the file if it is missing and replaces its content otherwise.
            // It does not create missing directories.
            File.WriteAllText(CaminhosArquivos.Materials, json);
        }
        catch { }
    }

    /// <summary>
    /// Classifies a model for choosing its fallback defaults. Only DueLaser, DueLaserR2 and
    /// DueLaserT1 are Galvo; every other value, None included, is Cartesian. A new galvo model
    /// needs an arm here, or it silently gets CartesianDefaults.
    /// </summary>
    public static MachineType GetMachineType(MachineModel model) => model switch
    {
        MachineModel.DueLaser => MachineType.Galvo,
        MachineModel.DueLaserR2 => MachineType.Galvo,
        MachineModel.DueLaserT1 => MachineType.Galvo,
        _ => MachineType.Cartesian
    };

    /// <summary>
    /// The persisted shape of the JSON file. Both members need public setters for deserialization,
    /// and their initializers keep them non-null when a file omits one of them.
    /// </summary>
    private class MaterialsStore
    {
        /// <summary>
        /// Names of models whose defaults were already copied into Materials. An entry here blocks
        /// any future seeding for that model, even if its list is later emptied by Delete.
        /// </summary>
        public HashSet<string> SeededModels { get; set; } = new();
        /// <summary>
        /// Presets per model, keyed by the enum member name. These lists are the live objects
        /// handed out by GetMaterials.
        /// </summary>
        public Dictionary<string, List<Material>> Materials { get; set; } = new();
    }
}
