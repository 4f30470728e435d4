/*
 * Runs when Revit starts the add-in. It first lets the bundled third-party DLLs load from the
 * add-in folder, then starts an update check and a license refresh without waiting for them, and
 * finally builds the "Vellaren" ribbon tab. Each push button names a command class by its full
 * type name in this same assembly, and Revit creates that class only when the button is clicked.
 * Shutdown releases nothing. The resolver and the preloaded assemblies stay in the AppDomain for
 * the rest of the Revit session.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Vellaren.Services.Update;

namespace Vellaren.App;

/// <summary>
/// Entry point Revit instantiates on load; OnStartup builds the whole "Vellaren" tab, and panels
/// appear in the order they are created here.
/// </summary>
public class App : IExternalApplication
{
    /// <summary>
    /// DLLs loaded ahead of time from the add-in folder. A listed file that is missing is skipped
    /// without error. Names not in this list can still be found later by the AssemblyResolve
    /// handler, as long as the DLL sits in the same folder.
    /// </summary>
    private static readonly string[] DependenciasDeTerceiros =
    {
        "PdfSharp.dll",
        "PdfSharp.WPFonts.dll",
        "PdfSharp.Shared.dll",
        "PdfSharp.System.dll",
        "PdfSharp.Cryptography.dll",
        "EPPlus.dll",
        "EPPlus.Interfaces.dll",
        "EPPlus.System.Drawing.dll",
        "netDxf.dll",
        "Microsoft.IO.RecyclableMemoryStream.dll",
    };

    public Result OnStartup(UIControlledApplication application)
    {
        // Runs before anything else, so any bundled dependency needed later in the session can be
        // found next to Vellaren.dll instead of failing under Revit's own probing.
        RegistrarResolverDeDependencias();
        UpdateService.ChecarEmBackground();
        // Returns at once, because the work runs on a thread-pool task, so a slow or missing
        // network never delays building the ribbon.
        LoginEmBackground();

        // Cria aba customizada "Vellaren"
        try { application.CreateRibbonTab("Vellaren"); } catch { }

        // Every button below passes this same path. Revit loads the class named by the fourth
        // argument from this file at click time, so a misspelled type name only shows up when the
        // button is used.
        string assemblyPath = Assembly.GetExecutingAssembly().Location;

        // Painel Conta
        var panelConta = application.CreateRibbonPanel("Vellaren", "Conta");
        // The "\n" in each label splits the text across two lines on the large ribbon button.
        panelConta.AddItem(new PushButtonData(
            "MinhaConta",
            "Minha\nConta",
            assemblyPath,
            "Vellaren.Commands.ContaCommand")
        {
            ToolTip = "Ver plano, fazer upgrade ou sair da conta."
        });

        // Painel Interiores
        var panelInteriores = application.CreateRibbonPanel("Vellaren", "Interiores");

        panelInteriores.AddItem(new PushButtonData(
            "CriarElevacoes",
            "Criar\nElevações",
            assemblyPath,
            "Vellaren.Commands.Interiores.CriarElevacoesCommand")
        {
            ToolTip = "Gera 4 elevações por ambiente com crop automático, nome sequencial e inserção em prancha."
        });

        panelInteriores.AddItem(new PushButtonData(
            "Esquadrias",
            "Quadro de\nAberturas",
            assemblyPath,
            "Vellaren.Commands.Esquadrias.EsquadriasCommand")
        {
            ToolTip = "Numeração automática de portas e janelas. Cria quadro de aberturas no Revit."
        });

        // Painel Materiais
        var panelMateriais = application.CreateRibbonPanel("Vellaren", "Materiais");
        panelMateriais.AddItem(new PushButtonData(
            "Materiais",
            "Gerenciador\nde Materiais",
            assemblyPath,
            "Vellaren.Commands.Materiais.MateriaisCommand")
        {
            ToolTip = "Gerencie, edite, duplique e transfira materiais entre projetos."
        });

        // Painel Exportação
        var panelExportacao = application.CreateRibbonPanel("Vellaren", "Exportação");
        panelExportacao.AddItem(new PushButtonData(
            "ExportarDWG",
            "Exportar\nDWG",
            assemblyPath,
            "Vellaren.Commands.ExportarDWGCommand"));

        panelExportacao.AddItem(new PushButtonData(
            "RenomearPranchas",
            "Renomear\nPranchas",
            assemblyPath,
            "Vellaren.Commands.Exportacao.RenomearPranchasCommand")
        {
            ToolTip = "Renomeie pranchas em lote: prefixo, sufixo ou buscar/substituir com preview ao vivo."
        });

        panelExportacao.AddItem(new PushButtonData(
            "RecortarPdf",
            "Recortar\nPDF",
            assemblyPath,
            "Vellaren.Commands.PDF.CortarPdfCommand")
        {
            ToolTip = "Remove automaticamente as margens brancas de um PDF e insere na prancha ativa."
        });

        panelExportacao.AddItem(new PushButtonData(
            "ExportarExcelPdf",
            "Exportar\nExcel/PDF",
            assemblyPath,
            "Vellaren.Commands.Utilidades.ExportarPdfExcelCommand")
        {
            ToolTip = "Exporta intervalos nomeados do Excel como PDF no tamanho exato da tabela — sem margens extras, sem cortes."
        });

        // Painel Parâmetros
        var panelParametros = application.CreateRibbonPanel("Vellaren", "Parâmetros");
        panelParametros.AddItem(new PushButtonData(
            "CriarParametro",
            "Criar\nParâmetro",
            assemblyPath,
            "Vellaren.Commands.Parametros.CriarParametroCommand")
        {
            ToolTip = "Cria parâmetros de projeto rapidamente — presets prontos (Bloco, Fase, Código...) ou personalizado."
        });

        panelParametros.AddItem(new PushButtonData(
            "PreencherParametro",
            "Preencher\nParâmetro",
            assemblyPath,
            "Vellaren.Commands.Utilidades.PreencherParametroCommand")
        {
            ToolTip = "Preenche o mesmo valor em um parâmetro de todos os elementos selecionados, em lote."
        });

        // Painel Utilidades
        var panelUtilidades = application.CreateRibbonPanel("Vellaren", "Utilidades");
        panelUtilidades.AddItem(new PushButtonData(
            "NumerarVagas",
            "Numerar\nVagas",
            assemblyPath,
            "Vellaren.Commands.Utilidades.NumerarVagasCommand")
        {
            ToolTip = "Numera automaticamente as vagas de estacionamento por posição, com prefixo e zero-fill configuráveis."
        });

        panelUtilidades.AddItem(new PushButtonData(
            "LimparMeshIfc",
            "Limpar\nMesh IFC",
            assemblyPath,
            "Vellaren.Commands.Utilidades.LimparMeshIfcCommand")
        {
            ToolTip = "Remove em lote elementos de mesh importados via IFC (DirectShape). Pisos, topografia e grama nativos do Revit não são afetados."
        });

        panelUtilidades.AddItem(new PushButtonData(
            "ImportarTabelaExcel",
            "Importar\nTabela Excel",
            assemblyPath,
            "Vellaren.Commands.Utilidades.ImportarTabelaExcelCommand")
        {
            ToolTip = "Importa intervalos nomeados de uma planilha Excel como tabelas em vistas de desenho, com textos, linhas e cores das células."
        });

        panelUtilidades.AddItem(new PushButtonData(
            "DiagnosticoNiveis",
            "Diagnóstico\nde Níveis",
            assemblyPath,
            "Vellaren.Commands.Niveis.DiagnosticoNiveisCommand")
        {
            ToolTip = "Analisa o impacto de alterar a cota de um nível: grupos afetados, escadas, paredes com top constraint. Também permite alterar com segurança."
        });

        // Aplicar alterações de nível feitas em outro arquivo (ex: documentação).
        // Resolve o caso clássico: alterou nível na model de documentação, precisa
        // aplicar no vínculo original — requer arquivo original aberto simultaneamente.
        panelUtilidades.AddItem(new PushButtonData(
            "AplicarPendenciaNivel",
            "Aplicar Nível\nPendente",
            assemblyPath,
            "Vellaren.Commands.Niveis.AplicarPendenciaNivelCommand")
        {
            ToolTip = "Aplica neste arquivo uma alteração de nível feita em outro arquivo do mesmo projeto (ex: documentação → vínculos). Abra o arquivo vinculado numa instância separada do Revit e use este botão."
        });

        panelUtilidades.AddItem(new PushButtonData(
            "MoverNiveisAcima",
            "Mover Nível\ne os Acima",
            assemblyPath,
            "Vellaren.Commands.Niveis.MoverNiveisAcimaCommand")
        {
            ToolTip = "Move um nível e todos os níveis acima dele pelo mesmo delta, sem alterar a altura relativa entre eles. Use quando um pavimento mudou de pé-direito e tudo acima precisa subir/descer junto (ex: torre de apartamentos)."
        });

        // An exception from any CreateRibbonPanel or AddItem call above is not caught, so it
        // leaves OnStartup before this return.
        return Result.Succeeded;
    }

    /// <summary>
    /// The AssemblyResolve handler is never removed, so it keeps answering lookups until Revit
    /// exits.
    /// </summary>
    public Result OnShutdown(UIControlledApplication application)
    {
        return Result.Succeeded;
    }

    private static void RegistrarResolverDeDependencias()
    {
        // Pasta onde o Vellaren.dll está — as dependências ficam ao lado dele
        string? pastaAddin = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // If the folder can't be determined, nothing is preloaded and no resolver is registered.
        // Dependencies then rely only on the CLR's default probing.
        if (pastaAddin is null)
        {
            return;
        }

        // Carrega proativamente as dependências pra garantir que estejam na
        // lista de assemblies do AppDomain mesmo antes de uma referência ser resolvida.
        foreach (string arquivo in DependenciasDeTerceiros)
        {
            // The try sits inside the loop so that one file failing to load does not stop the
            // remaining files from being tried.
            try
            {
                string caminho = Path.Combine(pastaAddin, arquivo);
                if (File.Exists(caminho))
                {
                    Assembly.LoadFrom(caminho);
                }
            }
            catch
            {
                // Se falhar (ex: conflito de versão), deixa o CLR resolver do jeito padrão
            }
        }

        // The CLR raises this event only after its normal lookup has failed. The handler drops
        // version, culture and key from the requested name and looks for "<name>.dll" beside the
        // add-in. For example, "EPPlus, Version=…, Culture=neutral" becomes the file EPPlus.dll in
        // the add-in folder. Returning null lets the load fail as it would have without the
        // handler.
        AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
        {
            try
            {
                string nome = new AssemblyName(args.Name).Name!;
                string caminho = Path.Combine(pastaAddin, nome + ".dll");
                return File.Exists(caminho) ? Assembly.LoadFrom(caminho) : null;
            }
            catch
            {
                // A malformed name or a failing LoadFrom ends up here. The handler then reports
                // "not found" rather than throwing inside the resolve event.
                return null;
            }
        };
    }

    /// <summary>
    /// Tenta validar a sessão salva e ler a licença do Firestore em thread de fundo,
    /// populando o cache para que compra/expiração feitas no web apareçam sem "sair/entrar".
    /// Silencioso: falha de rede (sem internet, Firebase fora do ar) só vira cache vazio.
    /// </summary>
    private static void LoginEmBackground()
    {
        // The task is discarded and never awaited. The catch below therefore has to absorb every
        // failure, because nothing else would ever observe it.
        _ = Task.Run(() =>
        {
            try
            {
                Models.SessaoFirebase? sessao =
                    Services.Licenca.FirebaseService.CarregarSessao();

                if (sessao is null)
                {
                    // With no saved session there is nothing to validate, so the license cache is
                    // left exactly as it was.
                    return;
                }

                // Sessão expirada: tenta refresh silencioso via refreshToken
                if (sessao.Expirada)
                {
                    // The async refresh is blocked on through Task.Run on this background thread.
                    // A null result means the refresh gave no session, and the method stops
                    // without touching the cache.
                    sessao = Task.Run(() => Services.Licenca.FirebaseService.RefreshAsync(sessao))
                               .GetAwaiter().GetResult();
                    if (sessao is null)
                    {
                        return;
                    }
                }

                (Models.LicencaInfo? licenca, _) = Task.Run(() =>
                    Services.Licenca.FirebaseService.GetLicencaAsync(sessao!))
                    .GetAwaiter().GetResult();

                // Only a license that was actually read replaces the cache. The second element of
                // the result is ignored, and a null license keeps the previous cache contents.
                if (licenca is not null)
                {
                    Services.Licenca.LicencaCache.Definir(licenca);
                }
            }
            catch
            {
                // Sem rede / Firebase fora do ar / sessão revogada no servidor:
                // mantém cache anterior e deixa o comando tratar quando for chamado.
            }
        });
    }
}
