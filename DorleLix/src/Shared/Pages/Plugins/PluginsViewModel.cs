using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using DorleLix.Modules.Shared.Services;
using DorleLix.Modules.Shared.Services.Plugins.Runtime;
using DorleLix.Modules.Shared.ViewModels;
using DorleLix.Modules.Shared.Components.Account;
using DorleLix.Modules.Shared.Pages.Plugins.Recraft;
using static DorleLix.Modules.Shared.Utils.Common;
using static DorleLix.Modules.Shared.Utils.Globals;
using IconPacks.Avalonia.Lucide;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;

namespace DorleLix.Modules.Shared.Pages.Plugins
{
    /// <summary>
    /// Tela de plugins: a galeria à esquerda lista as ferramentas e, ao lado, o espaço da ferramenta aberta.
    /// Junta a ferramenta embutida Recraft com os scripts instalados ou em desenvolvimento — todos do
    /// mesmo jeito, com um bloco só para cada um.
    /// </summary>
    public class PluginsViewModel : ViewModelBase
    {
        private readonly PythonPluginHost _host;
        private readonly IFileDialogService? _dialogoArquivo;
        private bool _contaDue;
        private readonly ObservableAsPropertyHelper<bool> _isPluginsEnabled;

        /// <summary>A ferramenta embutida Recraft, que aparece na galeria como os demais.</summary>
        public RecraftPluginViewModel Recraft { get; }

        public bool IsPluginsEnabled => _isPluginsEnabled.Value;

        /// <summary>Catálogo completo: a ferramenta embutida primeiro e, depois, os scripts encontrados.</summary>
        public ObservableCollection<PluginCatalogEntry> Catalog { get; } = new();

        /// <summary>Scripts que não puderam ser carregados.</summary>
        public ObservableCollection<PluginCatalogFalha> Falhas { get; } = new();

        [Reactive] public string SearchText { get; set; } = string.Empty;
        public ObservableCollection<PluginCatalogEntry> FilteredCatalog { get; } = new();

        [Reactive] public bool HasResults { get; private set; } = true;

        /// <summary>Ferramenta aberta no momento.</summary>
        [Reactive] public PluginCatalogEntry? SelectedEntry { get; private set; }

        /// <summary>O conteúdo mostrado ao lado da galeria: a página da ferramenta embutida ou do script.</summary>
        [Reactive] public object? SelectedPagina { get; private set; }

        /// <summary>Galeria à esquerda. Fica escondida quando uma ferramenta ocupa o espaço principal.</summary>
        [Reactive] public bool IsGalleryVisible { get; private set; } = true;

        public ReactiveCommand<PluginCatalogEntry, Unit> OpenPluginCommand { get; }

        /// <summary>Volta para a galeria, onde os cards aparecem de novo.</summary>
        public ReactiveCommand<Unit, Unit> BackToGalleryCommand { get; }

        public ReactiveCommand<Unit, Unit> ReloadCommand { get; }

        public event Action<string>? SendToWorkspaceRequested;
        public event Action<PluginInsertRequest>? InsertIntoDocumentRequested;

        /// <summary>
        /// Disparado depois de qualquer inserção bem-sucedida de um plugin no documento atual.
        /// </summary>
        public event Action? InsertedIntoDocument;

        public PluginsViewModel(RecraftPluginViewModel recraft, AccountViewModel account,
            PythonPluginHost host, IFileDialogService? dialogoArquivo = null)
        {
            Recraft = recraft;
            _host = host;
            _dialogoArquivo = dialogoArquivo;

            // O Recraft leva o desenho que gerou para a Área de Trabalho, pelo mesmo caminho dos outros plugins.
            Recraft.SendToWorkspaceRequested += caminho => SendToWorkspaceRequested?.Invoke(caminho);

            // E pode ir direto para o documento atual, pelo mesmo pedido de inserção dos scripts.
            Recraft.InsertIntoDocumentRequested += caminho =>
                PedirInsercao(caminho, sucesso =>
                {
                    // On success, Recraft is closed. On failure, it stays open and shows the
                    // message.
                    if (sucesso)
                    {
                        Recraft.Close();
                        return;
                    }

                    Recraft.ReportInsertFailure("Não foi possível inserir a imagem no documento atual.");
                });

            _isPluginsEnabled = account.WhenFeature("plugins")
                .ToProperty(this, x => x.IsPluginsEnabled, scheduler: null);

            // WhenAnyValue emits the current value on subscribe, so this runs once during
            // construction, against an empty catalog. Recarregar then fills it.
            account.WhenAnyValue(x => x.IsPrideRioUser)
                .Subscribe(contaDue =>
                {
                    // The field is set before ApplyFilter and FecharSeIndisponivel because both
                    // read it.
                    _contaDue = contaDue;
                    ApplyFilter();
                    FecharSeIndisponivel();
                });

            OpenPluginCommand = ReactiveCommand.Create<PluginCatalogEntry>(entry =>
            {
                // A restricted entry can still reach the command, for example through a binding.
                // Here it is ignored and the screen state does not change.
                if (!entry.EstaDisponivelPara(_contaDue)) return;

                // The page is set together with the entry and the gallery is hidden, so the tool
                // takes over the main space.
                SelectedEntry = entry;
                SelectedPagina = entry.Pagina;
                IsGalleryVisible = false;

                (entry.Pagina as ScriptPluginViewModel)?.AoAbrir();
            });

            BackToGalleryCommand = ReactiveCommand.Create(() =>
            {
                SelectedEntry = null;
                SelectedPagina = null;
                IsGalleryVisible = true;
            });

            ReloadCommand = ReactiveCommand.Create(Recarregar);

            // This also emits immediately, which makes one more filter pass before Recarregar
            // fills the catalog.
            this.WhenAnyValue(x => x.SearchText)
                .Subscribe(_ => ApplyFilter());

            Recarregar();
        }

        /// <summary>
        /// Descobre os scripts de novo, sem reiniciar o app.
        /// </summary>
        public void Recarregar()
        {
            // Se havia uma ferramenta aberta, a tela volta à galeria: a entrada antiga não faz parte do
            // catálogo reconstruído.
            var idAberto = SelectedEntry?.Id;

            Catalog.Clear();
            Falhas.Clear();

            // The built-in tool is always added first, so it stays at the top of the gallery.
            // Scripts follow in the order discovery returns them.
            Catalog.Add(EntradaDoRecraft());

            var resultado = PluginCatalog.Descobrir(
                CaminhosDiretorios.PluginsEmbutidos,
                CaminhosDiretorios.PluginsInstalados,
                PastasDeDesenvolvimento());

            foreach (var plugin in resultado.Plugins)
                Catalog.Add(EntradaDeScript(plugin));

            foreach (var falha in resultado.Falhas)
                Falhas.Add(falha);

            ApplyFilter();

            // Every reload closes the open tool, even when the same Id comes back, because each
            // script entry gets a new page object.
            if (idAberto != null)
            {
                SelectedEntry = null;
                SelectedPagina = null;
                IsGalleryVisible = true;
            }
        }

        /// <summary>O Recraft com o cabeçalho que a galeria usa para qualquer outro plugin.</summary>
        private PluginCatalogEntry EntradaDoRecraft() => new()
        {
            Id = "recraft",
            Title = "Recraft AI",
            Description = "Gere imagens vetoriais por texto com sua conta Recraft e envie o resultado direto para a área de trabalho.",
            Icon = PackIconLucideKind.Sparkles,
            AccentColor = "#6D28D9",
            Pagina = Recraft
        };

        /// <summary>Embrulha um script Python no mesmo formato que as outras ferramentas usam na galeria.</summary>
        private PluginCatalogEntry EntradaDeScript(InstalledPlugin plugin)
        {
            // Each reload builds a new page, so nothing from a previous page's state carries over.
            var pagina = new ScriptPluginViewModel(plugin, _host, _dialogoArquivo);

            pagina.EnviarParaAreaSolicitado += caminho => SendToWorkspaceRequested?.Invoke(caminho);
            pagina.InserirNoDocumentoSolicitado += caminho =>
                PedirInsercao(caminho, sucesso =>
                {
                    if (sucesso)
                    {
                        pagina.RelatarInsercaoConcluida();
                        return;
                    }

                    pagina.RelatarFalhaDeInsercao("Não foi possível inserir o desenho no documento atual.");
                });

            return new PluginCatalogEntry
            {
                Id = plugin.Manifesto.Id,
                Title = plugin.Manifesto.Nome,
                Description = plugin.Manifesto.Descricao,
                Icon = plugin.Manifesto.Icone,
                AccentColor = plugin.Manifesto.CorDestaque,
                Versao = plugin.Manifesto.Versao,
                Origem = plugin.Origem,
                SomenteDralaRo = plugin.Manifesto.RestritoAContaDue,
                Pagina = pagina
            };
        }

        /// <summary>
        /// Leva o resultado do plugin até o documento atual. Sem ninguém escutando o pedido, a inserção
        /// é dada como falha.
        /// </summary>
        private void PedirInsercao(string caminho, Action<bool> concluido)
        {
            // With no subscriber, the plugin is told about the failure right away, so the request
            // never waits on a callback that will not come.
            if (InsertIntoDocumentRequested == null)
            {
                concluido(false);
                return;
            }

            // The listener must call the callback to finish the request. The plugin's own handler
            // runs first. InsertedIntoDocument fires afterwards, and only on success.
            InsertIntoDocumentRequested(new PluginInsertRequest(caminho, sucesso =>
            {
                concluido(sucesso);

                // Todo plugin passa pelo mesmo evento depois do sucesso.
                if (sucesso)
                    InsertedIntoDocument?.Invoke();
            }));
        }

        /// <summary>
        /// Pastas de desenvolvimento cadastradas nas configurações do usuário.
        /// </summary>
        private static IReadOnlyList<string> PastasDeDesenvolvimento()
            => UserSettings.PluginsSettings.PastasDeDesenvolvimento ?? new List<string>();

        private void ApplyFilter()
        {
            FilteredCatalog.Clear();
            foreach (var entry in Filtrar(Catalog, SearchText, _contaDue))
                FilteredCatalog.Add(entry);

            // This is false whenever nothing survives the filter, including when every entry is
            // restricted for the account.
            HasResults = FilteredCatalog.Count > 0;
        }

        /// <summary>
        /// Monta a lista de cards respeitando a busca e a restrição por conta prideRio. Exposto como static pura
        /// para ser testado sem precisar subir toda a tela.
        /// </summary>
        public static IReadOnlyList<PluginCatalogEntry> Filtrar(
            IEnumerable<PluginCatalogEntry> catalogo, string? busca, bool contaDue)
        {
            // A null, empty or whitespace-only search shows every available entry. For example, "
            // svg " is trimmed to "svg" and matches a title containing "SVG", because the
            // comparison ignores case.
            var query = busca?.Trim();

            // The account filter runs before the text filter, so a restricted plugin never shows
            // up, even when the search matches it exactly.
            return catalogo
                .Where(p => p.EstaDisponivelPara(contaDue))
                .Where(p => string.IsNullOrEmpty(query)
                    || p.Title.Contains(query!, StringComparison.OrdinalIgnoreCase)
                    || p.Description.Contains(query!, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        /// <summary>Se a conta que estava usando a ferramenta perde o acesso, a tela volta para a galeria.</summary>
        private void FecharSeIndisponivel()
        {
            // Returns when nothing is open or the open entry is still allowed for the current
            // account. The screen only falls back to the gallery when the open entry has become
            // restricted.
            if (SelectedEntry is not { } aberta || aberta.EstaDisponivelPara(_contaDue)) return;

            SelectedEntry = null;
            SelectedPagina = null;
            IsGalleryVisible = true;
        }
    }
}
