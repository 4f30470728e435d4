using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.ApplicationServices;

namespace Vellaren.Services.Parametros
{
    public static class CriarParametroService
    {
        static readonly string SharedParamFile = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Vellaren", "ArquiteturaTools_SharedParameters.txt");

        public static readonly List<ParametroPreset> Presets = new()
        {
            new() { Nome="Bloco", Tipo="Texto",
                    Grupo="Dados de Identidade",
                    Categorias=new List<string>{"Vistas"}, Instancia=true,
                    Descricao="Identifica o bloco — agrupa no Navegador de Projetos" },
            new() { Nome="Fase de Projeto", Tipo="Texto",
                    Grupo="Dados de Identidade",
                    Categorias=new List<string>{"Vistas"}, Instancia=true,
                    Descricao="Fase customizada das vistas (ex: Interiores)" },
            new() { Nome="Apartamento", Tipo="Texto",
                    Grupo="Dados de Identidade",
                    Categorias=new List<string>{"Vistas"}, Instancia=true,
                    Descricao="Identificação do apartamento" },
            new() { Nome="Pavimento", Tipo="Texto",
                    Grupo="Dados de Identidade",
                    Categorias=new List<string>{"Vistas"}, Instancia=true,
                    Descricao="Pavimento / andar" },
            new() { Nome="Código", Tipo="Texto",
                    Grupo="Dados de Identidade",
                    Categorias=new List<string>{"Peças Hidrossanitárias","Componente de Gabinete","Mobiliário"},
                    Instancia=false, Descricao="Código do item na tabela de especificação (ex: H-01)" },
            new() { Nome="Descrição", Tipo="Texto",
                    Grupo="Dados de Identidade",
                    Categorias=new List<string>{"Peças Hidrossanitárias","Componente de Gabinete","Mobiliário"},
                    Instancia=false, Descricao="Descrição do item" },
            new() { Nome="Referência", Tipo="Texto",
                    Grupo="Dados de Identidade",
                    Categorias=new List<string>{"Peças Hidrossanitárias","Componente de Gabinete","Mobiliário"},
                    Instancia=false, Descricao="Linha/modelo de referência do fabricante" },
            new() { Nome="Marca", Tipo="Texto",
                    Grupo="Dados de Identidade",
                    Categorias=new List<string>{"Peças Hidrossanitárias","Componente de Gabinete","Mobiliário"},
                    Instancia=false, Descricao="Marca/fabricante" },
            new() { Nome="Acabamento", Tipo="Texto",
                    Grupo="Dados de Identidade",
                    Categorias=new List<string>{"Componente de Gabinete"},
                    Instancia=false, Descricao="Acabamento (ex: ESCOVADO)" },
            new() { Nome="Dimensões", Tipo="Texto",
                    Grupo="Dados de Identidade",
                    Categorias=new List<string>{"Peças Hidrossanitárias","Componente de Gabinete","Mobiliário"},
                    Instancia=false, Descricao="Dimensões em texto (LxPxA), ex: 250x240x270" },
            new() { Nome="Quantidade Total", Tipo="Texto",
                    Grupo="Dados de Identidade",
                    Categorias=new List<string>{"Peças Hidrossanitárias","Componente de Gabinete","Mobiliário"},
                    Instancia=false, Descricao="Quantidade total (Contagem × Pavimentos)" },
        };

        public static readonly Dictionary<string, BuiltInCategory> CategoriasMap = new()
        {
            { "Vistas",                   BuiltInCategory.OST_Views           },
            { "Pranchas",                 BuiltInCategory.OST_Sheets          },
            { "Ambientes (Rooms)",        BuiltInCategory.OST_Rooms           },
            { "Paredes",                  BuiltInCategory.OST_Walls           },
            { "Portas",                   BuiltInCategory.OST_Doors           },
            { "Janelas",                  BuiltInCategory.OST_Windows         },
            { "Pisos",                    BuiltInCategory.OST_Floors          },
            { "Tetos",                    BuiltInCategory.OST_Ceilings        },
            { "Mobiliário",               BuiltInCategory.OST_Furniture       },
            { "Peças Hidrossanitárias",   BuiltInCategory.OST_PlumbingFixtures},
            { "Componente de Gabinete",   BuiltInCategory.OST_Casework        },
        };

        public static readonly List<string> Tipos =
            new() { "Texto", "Número Inteiro", "Número", "Sim/Não" };

        public static readonly List<string> Grupos =
            new() { "Dados de Identidade", "Geral", "Outros", "Dados de Construção" };

        public static bool ParamJaExiste(Document doc, string nome)
        {
            var it = doc.ParameterBindings.ForwardIterator();
            while (it.MoveNext())
                if (it.Key.Name == nome) return true;
            return false;
        }

        public static (bool ok, string msg) CriarParametro(
            Document doc, string nome, string tipo, string grupo,
            List<string> categorias, bool instancia)
        {
            try
            {
                var extDef = CriarDefinicao(doc.Application, nome, tipo);
                if (extDef == null)
                    return (false, "Falha ao criar definição.");

                object bipg = ResolverGrupo(grupo);

                // Monta categorias
                var cats      = doc.Settings.Categories;
                var catSet    = doc.Application.Create.NewCategorySet();
                var notFound  = new List<string>();
                foreach (var catNome in categorias)
                {
                    if (!CategoriasMap.TryGetValue(catNome, out var bic))
                    { notFound.Add(catNome); continue; }
                    try
                    {
                        Category cat = cats[bic];
                        if (cat != null && cat.AllowsBoundParameters)
                            catSet.Insert(cat);
                        else
                            notFound.Add(catNome);
                    }
                    catch { notFound.Add(catNome); }
                }

                if (catSet.IsEmpty)
                    return (false, "Nenhuma categoria válida encontrada.");

                ElementBinding binding = instancia
                    ? doc.Application.Create.NewInstanceBinding(catSet)
                    : doc.Application.Create.NewTypeBinding(catSet);

                string avisoCats = notFound.Count > 0
                    ? $" (cats não encontradas: {string.Join(", ", notFound)})" : "";

                if (TentarInsert(doc, extDef, binding, bipg))
                    return (true, $"Criado{avisoCats}");

                if (TentarReInsert(doc, extDef, binding, bipg))
                    return (true, $"Atualizado{avisoCats}");

                return (false, $"Insert retornou false{avisoCats}");
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        static ExternalDefinition CriarDefinicao(
            Autodesk.Revit.ApplicationServices.Application app,
            string nome, string tipo)
        {
            // Salva e restaura o caminho original de SharedParametersFilename
            string origPath = "";
            try { origPath = app.SharedParametersFilename ?? ""; } catch { }

            GarantirArquivoParametros();
            try
            {
                app.SharedParametersFilename = SharedParamFile;
                var defFile = app.OpenSharedParameterFile();
                if (defFile == null) return null;

                DefinitionGroup grupo = null;
                foreach (DefinitionGroup g in defFile.Groups)
                    if (g.Name == "ArquiteturaTools") { grupo = g; break; }
                if (grupo == null)
                    grupo = defFile.Groups.Create("ArquiteturaTools");

                foreach (Definition def in grupo.Definitions)
                    if (def.Name == nome) return def as ExternalDefinition;

                var opts = new ExternalDefinitionCreationOptions(nome, ResolverTipo(tipo))
                    { UserModifiable = true, Visible = true };
                return grupo.Definitions.Create(opts) as ExternalDefinition;
            }
            finally
            {
                try { app.SharedParametersFilename = origPath; } catch { }
            }
        }

        static void GarantirArquivoParametros()
        {
            System.IO.Directory.CreateDirectory(
                System.IO.Path.GetDirectoryName(SharedParamFile)!);
            if (!System.IO.File.Exists(SharedParamFile))
                System.IO.File.WriteAllText(SharedParamFile,
                    "# This is a Revit shared parameter file.\n" +
                    "# Do not edit manually.\n" +
                    "*META\tVERSION\tMINVERSION\n" +
                    "META\t2\t1\n" +
                    "*GROUP\tID\tNAME\n" +
                    "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOTAPPLICABLE\n");
        }

        static ForgeTypeId ResolverTipo(string tipo) => tipo switch
        {
            "Número Inteiro"  => new ForgeTypeId("autodesk.spec:spec.int64-2.0.0"),
            "Número"          => new ForgeTypeId("autodesk.spec.aec:number-1.0.0"),
            "Sim/Não"         => new ForgeTypeId("autodesk.spec:spec.bool-1.0.0"),
            _                 => new ForgeTypeId("autodesk.spec:spec.string-1.0.0")
        };

        static readonly Dictionary<string, string> _grupoParaGroupTypeId = new()
        {
            { "Dados de Identidade", "IdentityData" },
            { "Geral",               "General"       },
            { "Outros",              "Other"         },
            { "Dados de Construção", "Construction"   },
        };

        static readonly Dictionary<string, string> _grupoParaBIPG = new()
        {
            { "Dados de Identidade", "PG_IDENTITY_DATA" },
            { "Geral",               "PG_GENERAL"       },
            { "Outros",              "PG_OTHER"          },
            { "Dados de Construção", "PG_CONSTRUCTION"  },
        };

        // Retorna o valor de GroupTypeId (2024+) ou BuiltInParameterGroup (≤2023)
        static object ResolverGrupo(string grupo)
        {
            // 1. GroupTypeId (Revit 2024+)
            try
            {
                var gtidType = System.Type.GetType("Autodesk.Revit.DB.GroupTypeId, RevitAPI")
                    ?? AppDomain.CurrentDomain.GetAssemblies()
                        .Select(a => a.GetType("Autodesk.Revit.DB.GroupTypeId"))
                        .FirstOrDefault(t => t != null);

                if (gtidType != null && _grupoParaGroupTypeId.TryGetValue(grupo, out var propName))
                {
                    var prop = gtidType.GetProperty(propName, System.Reflection.BindingFlags.Static
                                                            | System.Reflection.BindingFlags.Public);
                    if (prop != null) return prop.GetValue(null);
                }
            }
            catch { }

            // 2. BuiltInParameterGroup (Revit ≤2023)
            try
            {
                var bipgType = System.Type.GetType("Autodesk.Revit.DB.BuiltInParameterGroup, RevitAPI")
                    ?? AppDomain.CurrentDomain.GetAssemblies()
                        .Select(a => a.GetType("Autodesk.Revit.DB.BuiltInParameterGroup"))
                        .FirstOrDefault(t => t != null);

                if (bipgType != null && bipgType.IsEnum
                    && _grupoParaBIPG.TryGetValue(grupo, out var bipgName))
                    return Enum.Parse(bipgType, bipgName);
            }
            catch { }

            return null;
        }

        // Tenta Insert(Definition, ElementBinding, GroupTypeId|BuiltInParameterGroup)
        // Chamado via reflexão para compilar com qualquer versão da API
        static bool TentarInsert(Document doc, ExternalDefinition defn,
            ElementBinding binding, object grupo)
        {
            if (grupo != null)
            {
                try
                {
                    var mi = doc.ParameterBindings.GetType()
                        .GetMethods()
                        .FirstOrDefault(m => m.Name == "Insert" &&
                                             m.GetParameters().Length == 3 &&
                                             m.GetParameters()[2].ParameterType.IsAssignableFrom(grupo.GetType()));
                    if (mi != null)
                    {
                        var res = mi.Invoke(doc.ParameterBindings, new object[] { defn, binding, grupo });
                        if (res is bool b && b) return true;
                    }
                }
                catch { }
            }
            // 2-arg fallback
            try { return doc.ParameterBindings.Insert(defn, binding); }
            catch { return false; }
        }

        static bool TentarReInsert(Document doc, ExternalDefinition defn,
            ElementBinding binding, object grupo)
        {
            if (grupo != null)
            {
                try
                {
                    var mi = doc.ParameterBindings.GetType()
                        .GetMethods()
                        .FirstOrDefault(m => m.Name == "ReInsert" &&
                                             m.GetParameters().Length == 3 &&
                                             m.GetParameters()[2].ParameterType.IsAssignableFrom(grupo.GetType()));
                    if (mi != null)
                    {
                        var res = mi.Invoke(doc.ParameterBindings, new object[] { defn, binding, grupo });
                        if (res is bool b && b) return true;
                    }
                }
                catch { }
            }
            try { return doc.ParameterBindings.ReInsert(defn, binding); }
            catch { return false; }
        }
    }
}
