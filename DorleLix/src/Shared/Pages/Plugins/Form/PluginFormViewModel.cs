using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using DorleLix.Modules.Shared.ViewModels;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Pages.Plugins.Form;

/// <summary>Formulário do plugin declarado no manifesto: os campos na ordem da tela,
/// os valores na forma de script e as pendências.</summary>
public class PluginFormViewModel : ViewModelBase
{
  /// <summary>Seletor de arquivo do SO, posto pela página.
  ///  null: o seletor não é aberto.</summary>
  private readonly IFileDialogService? _dialogoArquivo;

  public PluginFormViewModel(
    PluginManifest manifesto,
    IFileDialogService? dialogoArquivo = null,
    Func<string, IReadOnlyList<PluginChoice>>? resolverOpcoes = null)
  {
    _dialogoArquivo = dialogoArquivo;
    EstiloLinhas = manifesto.Estilo == "linhas";
    foreach (PluginParameter parametro in manifesto.Parametros)
    {
      PluginFieldViewModel campo = PluginFieldViewModel.Criar(parametro, resolverOpcoes);
      campo.ValorAlterado += AoMudarValor;
      if (campo is PluginGroupFieldViewModel grupo)
        grupo.AberturaAlterada += AtualizarVisibilidade;
      Campos.Add(campo);
    }

    // Os membros da seção Avançada recolhem e expandem junto com o título.
    MarcarMembrosDeGrupoAvancado(Campos);
    // Marking above relies on declaration order, where each group comes before its members. This
    // list is built once, so fields added to Campos later are not in it.
    CamposNaTela = OrdenarParaATela(Campos);

    // O formulário mostra só a lista do estilo vigente; a do outro estilo fica vazia.
    CamposDoEstiloPadrao = EstiloLinhas ? [] : CamposNaTela;
    CamposDoEstiloLinhas = EstiloLinhas ? CamposNaTela : [];

    EscolherArquivoCommand = ReactiveCommand.CreateFromTask<PluginFileFieldViewModel>(EscolherArquivoAsync);
    RestaurarPadroesCommand = ReactiveCommand.Create(
      RestaurarPadroes,
      this.WhenAnyValue(x => x.PodeRestaurar));
    // Sets the initial Visivel, PodeRestaurar and Pendencia. Without this they keep their defaults
    // until the first change.
    AtualizarVisibilidade();
  }

  /// <summary>Os campos na ordem da declaração, para os passos guardarem e restaurarem.</summary>
  public ObservableCollection<PluginFieldViewModel> Campos { get; } = new();

  /// <summary>True quando o manifesto declara o estilo "linhas".</summary>
  public bool EstiloLinhas { get; }

  /// <summary>Os mesmos campos, ordenados do topo ao fundo da tela: o título de cada grupo
  /// avançado vem depois dos seus membros.</summary>
  public IReadOnlyList<PluginFieldViewModel> CamposNaTela { get; }

  /// <summary>Os campos do formulário no estilo vigente (padrão ou linhas): a lista do
  /// outro estilo fica vazia.</summary>
  public IReadOnlyList<PluginFieldViewModel> CamposDoEstiloPadrao { get; }
  public IReadOnlyList<PluginFieldViewModel> CamposDoEstiloLinhas { get; }

  /// <summary>Deixa cada campo como filho do grupo avançado que o precede, para o grupo
  /// conseguir recolhê-los junto com o cabeçalho.</summary>
  private static void MarcarMembrosDeGrupoAvancado(IReadOnlyList<PluginFieldViewModel> campos)
  {
    // Fields before any group, or after a non-advanced group, are not advanced. Group fields
    // themselves are never marked.
    bool avancado = false;
    foreach (PluginFieldViewModel campo in campos)
    {
      if (campo is PluginGroupFieldViewModel grupo)
        avancado = grupo.Avancado;
      else
        campo.EmGrupoAvancado = avancado;
    }
  }

  /// <summary>Uma nova lista na ordem dos campos, em que o título de cada grupo avançado
  /// passa para depois dos seus membros.</summary>
  private static List<PluginFieldViewModel> OrdenarParaATela(
    IReadOnlyList<PluginFieldViewModel> campos)
  {
    var ordenados = new List<PluginFieldViewModel>(campos.Count);
    PluginGroupFieldViewModel? grupo = null;
    foreach (PluginFieldViewModel campo in campos)
    {
      if (campo is PluginGroupFieldViewModel g)
      {
        // A pending advanced title is added when the next group starts, which puts it after its
        // last member. Example: [GA, a, b, G, c] becomes [a, b, GA, G, c].
        if (grupo != null) ordenados.Add(grupo);
        grupo = g.Avancado ? g : null;
        if (grupo == null) ordenados.Add(g);
      }
      else
        ordenados.Add(campo);
    }
    // An advanced group at the end of the list still gets its title appended.
    if (grupo != null) ordenados.Add(grupo);
    return ordenados;
  }

  /// <summary>O plugin declarou pelo menos um parâmetro.</summary>
  public bool TemCampos => Campos.Count > 0;

  public ReactiveCommand<PluginFileFieldViewModel, Unit> EscolherArquivoCommand { get; }
  public ReactiveCommand<Unit, Unit> RestaurarPadroesCommand { get; }

  /// <summary>Algum campo está diferente do padrão do plugin.</summary>
  [Reactive] public bool PodeRestaurar { get; private set; }

  /// <summary>O que falta antes de poder gerar, em linguagem para o usuário.
  ///  Vazio quando está tudo pronto.</summary>
  [Reactive] public string Pendencia { get; private set; } = string.Empty;

  public bool PodeGerar => string.IsNullOrEmpty(Pendencia);

  /// <summary>Um campo mudou de valor: a visibilidade condicional já foi reavaliada.</summary>
  public event Action? Alterado;

  /// <summary>Os valores na forma de script, por id do campo.
  ///  Grupos (seções sem valor) ficam de fora. Os não visíveis seguem dentro.</summary>
  public IReadOnlyDictionary<string, object?> ColetarValores()
    => Campos
      .Where(c => c is not PluginGroupFieldViewModel)
      .ToDictionary(c => c.Id, c => c.ValorParaScript, StringComparer.Ordinal);

  private bool _restaurando;

  private void AoMudarValor()
  {
    // During a restore, each field's change is ignored. RestaurarPadroes runs a single pass at the
    // end instead of one pass per field.
    if (_restaurando)
      return;
    AtualizarVisibilidade();
    Alterado?.Invoke();
  }

  private void RestaurarPadroes()
  {
    // The finally clears the flag even if a field throws, so later edits still count. In that case
    // the final pass is skipped.
    _restaurando = true;
    try
    {
      foreach (PluginFieldViewModel campo in Campos)
        campo.RestaurarPadrao();
    }
    finally
    {
      _restaurando = false;
    }
    AoMudarValor();
  }

  /// <summary>Reavalia as condições "visivel_se" de cada campo.</summary>
  private void AtualizarVisibilidade()
  {
    var valores = ColetarValores();
    // There is one entry per field, indexed like Campos. Conditions see every value, including
    // those of hidden fields.
    bool[] visibilidade = Campos
      .Select(c => c.Parametro.VisivelSe?.Avaliar(valores) ?? true)
      .ToArray();

    for (int i = 0; i < Campos.Count; i++)
    {
      // Anything that is not an advanced group shows or hides by its own visivel_se alone. The
      // members of a plain group are not tied to that group.
      if (Campos[i] is not PluginGroupFieldViewModel grupo || !grupo.Avancado)
      {
        Campos[i].Visivel = visibilidade[i];
        continue;
      }

      // Um grupo avançado só aparece se as próprias condições permitirem E se algum dos
      // seus parâmetros estiver visível.
      int fim = i + 1;
      // An advanced group's members run up to the next group of any kind. For [GA, a, b, G, c], GA
      // owns a and b.
      while (fim < Campos.Count && Campos[fim] is not PluginGroupFieldViewModel)
        fim++;
      bool algumVisivel = false;
      for (int k = i + 1; k < fim; k++)
        algumVisivel |= visibilidade[k];
      // An advanced group with no members, or with none visible, stays hidden.
      grupo.Visivel = visibilidade[i] && algumVisivel;
      for (int k = i + 1; k < fim; k++)
        Campos[k].Visivel = visibilidade[k] && grupo.Visivel && grupo.Aberto;
      // Skips the members already set, so the loop's i++ lands on the next group.
      i = fim - 1;
    }

    // A galeria de ícones de um campo de texto só fica disponível se o campo tiver ícones e
    // a condição "iconesSe" do parâmetro (quando declarada) for atendida.
    foreach (PluginTextFieldViewModel texto in Campos.OfType<PluginTextFieldViewModel>())
      texto.IconesDisponiveis = texto.TemIcones && (texto.Parametro.IconesSe?.Avaliar(valores) ?? true);

    // Pendencia reads Visivel, so it has to come after the visibility pass. A file field inside a
    // collapsed group does not block generation.
    PodeRestaurar = Campos.Any(c => c.DiferenteDoPadrao);
    AtualizarPendencia();
  }

  private void AtualizarPendencia()
  {
    // Campo de arquivo visível e ainda sem arquivo escolhido.
    var arquivoFaltando = Campos.OfType<PluginFileFieldViewModel>()
      .FirstOrDefault(c => c.Visivel && !c.TemArquivo);
    // Only the first missing file, in declaration order, is reported.
    Pendencia = arquivoFaltando == null
      ? string.Empty
      : $"Escolha o arquivo em \"{arquivoFaltando.Rotulo}\".";
    // PodeGerar is computed from Pendencia and is not [Reactive], so its change is raised by hand.
    this.RaisePropertyChanged(nameof(PodeGerar));
  }

  /// <summary>Abre o seletor de arquivo do SO e grava no campo o caminho local escolhido.</summary>
  private async Task EscolherArquivoAsync(PluginFileFieldViewModel campo)
  {
    // Without a dialog service the command completes without doing anything.
    if (_dialogoArquivo == null)
      return;
    var tipos = new List<Avalonia.Platform.Storage.FilePickerFileType>();
    // Extensions are stored without the dot, so "png" becomes "*.png". The all-files filter is
    // always offered last.
    if (campo.Extensoes.Count > 0)
      tipos.Add(new(campo.Rotulo) { Patterns = campo.Extensoes.Select(e => $"*.{e}").ToList() });
    tipos.Add(new("Todos os arquivos") { Patterns = ["*.*"] });
    var arquivo = await _dialogoArquivo.OpenFilePickerAsync(new()
    {
      Title = campo.Rotulo,
      AllowMultiple = false,
      FileTypeFilter = tipos,
    });
    // This is null when the dialog is cancelled or the item has no local path. The field then
    // keeps its previous path.
    string? caminho = arquivo?.TryGetLocalPath();
    if (caminho != null)
      campo.Caminho = caminho;
  }
}
