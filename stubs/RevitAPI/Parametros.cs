// Stand-in for Revit's API (parameter definitions, the shared parameter file and project
// parameter bindings), not Revit itself. The shared parameter file is read and written as the
// tab-separated text file Revit keeps.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public enum StorageType { None, Integer, Double, String, ElementId }

    /// <summary>A data type or group, named by its schema id.</summary>
    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId) => TypeId = typeId;

        public string TypeId { get; }

        public bool Equals(ForgeTypeId? other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object? obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
    }

    /// <summary>The parameter groups of the properties palette.</summary>
    public static class GroupTypeId
    {
        public static ForgeTypeId IdentityData => new("autodesk.parameter.group:identityData-1.0.0");
        public static ForgeTypeId General => new("autodesk.parameter.group:general-1.0.0");
        public static ForgeTypeId Other => new("autodesk.parameter.group:other-1.0.0");
        public static ForgeTypeId Construction => new("autodesk.parameter.group:construction-1.0.0");
    }

    public abstract class Definition
    {
        protected Definition(string name) => Name = name;

        public string Name { get; }
        internal abstract StorageType StorageType { get; }
        /// <summary>The parameter element the project made when it bound this definition.</summary>
        internal ElementId ElementoId { get; set; } = ElementId.InvalidElementId;
    }

    public class InternalDefinition : Definition
    {
        internal InternalDefinition(string name) : base(name) { }

        internal override StorageType StorageType => StorageType.None;
    }

    /// <summary>A definition from the shared parameter file.</summary>
    public class ExternalDefinition : Definition
    {
        internal ExternalDefinition(string name, Guid guid, ForgeTypeId dataType, DefinitionGroup group) : base(name)
        {
            GUID = guid;
            DataType = dataType;
            OwnerGroup = group;
        }

        public Guid GUID { get; }
        public DefinitionGroup OwnerGroup { get; }
        internal ForgeTypeId DataType { get; }

        public ForgeTypeId GetDataType() => DataType;

        internal override StorageType StorageType => DataType.TypeId switch
        {
            "autodesk.spec:spec.string-1.0.0" => StorageType.String,
            "autodesk.spec.aec:number-1.0.0" => StorageType.Double,
            _ => StorageType.Integer,
        };
    }

    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }

        public string Name { get; }
        public ForgeTypeId Type { get; }
        public bool UserModifiable { get; set; } = true;
        public bool Visible { get; set; } = true;
    }

    /// <summary>An opened shared parameter file; every change is written back to it.</summary>
    public class DefinitionFile
    {
        /// <summary>The specs the add-in creates; Revit refuses a type id that is not a spec.</summary>
        internal static readonly (string Spec, string Arquivo)[] Tipos =
        {
            ("autodesk.spec:spec.string-1.0.0", "TEXT"),
            ("autodesk.spec:spec.int64-2.0.0", "INTEGER"),
            ("autodesk.spec.aec:number-1.0.0", "NUMBER"),
            ("autodesk.spec:spec.bool-1.0.0", "YESNO"),
        };

        internal DefinitionFile(string filename)
        {
            Filename = filename;
            Groups = new DefinitionGroups(this);
            var porId = new Dictionary<string, DefinitionGroup>();
            foreach (var linha in File.ReadAllLines(filename))
            {
                var c = linha.Split('\t');
                if (c[0] == "GROUP" && c.Length >= 3)
                    porId[c[1]] = Groups.Adicionar(new DefinitionGroup(this, int.Parse(c[1]), c[2]));
                else if (c[0] == "PARAM" && c.Length >= 6 && porId.TryGetValue(c[5], out var g))
                {
                    string spec = Tipos.FirstOrDefault(t => t.Arquivo == c[3], Tipos[0]).Spec;
                    g.Definitions.Adicionar(new ExternalDefinition(c[2], Guid.Parse(c[1]), new ForgeTypeId(spec), g));
                }
            }
        }

        public string Filename { get; }
        public DefinitionGroups Groups { get; }

        internal void Gravar()
        {
            var linhas = new List<string>
            {
                "# This is a Revit shared parameter file.",
                "# Do not edit manually.",
                "*META\tVERSION\tMINVERSION",
                "META\t2\t1",
                "*GROUP\tID\tNAME",
            };
            linhas.AddRange(Groups.Select(g => $"GROUP\t{g.Id}\t{g.Name}"));
            linhas.Add("*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOTAPPLICABLE");
            foreach (var g in Groups)
                foreach (ExternalDefinition d in g.Definitions)
                {
                    string tipo = Tipos.FirstOrDefault(t => t.Spec == d.DataType.TypeId, Tipos[0]).Arquivo;
                    linhas.Add($"PARAM\t{d.GUID}\t{d.Name}\t{tipo}\t\t{g.Id}\t1\t\t1\t0");
                }
            File.WriteAllLines(Filename, linhas);
        }
    }

    public class DefinitionGroups : IEnumerable<DefinitionGroup>
    {
        private readonly DefinitionFile _arquivo;
        private readonly List<DefinitionGroup> _grupos = new();

        internal DefinitionGroups(DefinitionFile arquivo) => _arquivo = arquivo;

        public DefinitionGroup Create(string name)
        {
            if (_grupos.Any(g => g.Name == name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"A group named \"{name}\" already exists.");
            var grupo = Adicionar(new DefinitionGroup(_arquivo, _grupos.Count == 0 ? 1 : _grupos.Max(g => g.Id) + 1, name));
            _arquivo.Gravar();
            return grupo;
        }

        internal DefinitionGroup Adicionar(DefinitionGroup grupo) { _grupos.Add(grupo); return grupo; }

        public IEnumerator<DefinitionGroup> GetEnumerator() => _grupos.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DefinitionGroup
    {
        internal DefinitionGroup(DefinitionFile arquivo, int id, string name)
        {
            Id = id;
            Name = name;
            Definitions = new Definitions(arquivo, this);
        }

        internal int Id { get; }
        public string Name { get; }
        public Definitions Definitions { get; }
    }

    public class Definitions : IEnumerable<Definition>
    {
        private readonly DefinitionFile _arquivo;
        private readonly DefinitionGroup _grupo;
        private readonly List<Definition> _definicoes = new();

        internal Definitions(DefinitionFile arquivo, DefinitionGroup grupo) { _arquivo = arquivo; _grupo = grupo; }

        public Definition Create(ExternalDefinitionCreationOptions options)
        {
            if (_definicoes.Any(d => d.Name == options.Name))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"A parameter named \"{options.Name}\" already exists in the group.");
            if (DefinitionFile.Tipos.All(t => t.Spec != options.Type.TypeId))
                throw new Autodesk.Revit.Exceptions.ArgumentException($"\"{options.Type.TypeId}\" is not a valid spec.");
            var def = Adicionar(new ExternalDefinition(options.Name, Guid.NewGuid(), options.Type, _grupo));
            _arquivo.Gravar();
            return def;
        }

        internal Definition Adicionar(Definition definicao) { _definicoes.Add(definicao); return definicao; }

        public IEnumerator<Definition> GetEnumerator() => _definicoes.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Binding
    {
    }

    public abstract class ElementBinding : Binding
    {
        protected ElementBinding(CategorySet categories) => Categories = categories;

        public CategorySet Categories { get; set; }
    }

    public class InstanceBinding : ElementBinding
    {
        public InstanceBinding(CategorySet categories) : base(categories) { }
    }

    public class TypeBinding : ElementBinding
    {
        public TypeBinding(CategorySet categories) : base(categories) { }
    }

    /// <summary>The element a project parameter is known by, e.g. as a schedule field.</summary>
    public class ParameterElement : Element
    {
    }

    public class SharedParameterElement : ParameterElement
    {
        public Guid GuidValue { get; internal set; }
    }

    /// <summary>The project parameters: each definition bound to categories.</summary>
    public class BindingMap
    {
        private readonly Document _documento;
        private readonly List<(Definition Definicao, Binding Vinculo, ForgeTypeId? Grupo)> _vinculos = new();

        internal BindingMap(Document documento) => _documento = documento;

        public int Size => _vinculos.Count;

        /// <summary>False when the definition (or one of its name) is already bound.</summary>
        public bool Insert(Definition key, Binding item) => Insert(key, item, GroupTypeId.Other);

        public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            if (_vinculos.Any(v => v.Definicao.Name == key.Name)) return false;
            ParameterElement elemento = key is ExternalDefinition ext
                ? new SharedParameterElement { GuidValue = ext.GUID }
                : new ParameterElement();
            elemento.Name = key.Name;
            key.ElementoId = _documento.AddElement(elemento).Id;
            _vinculos.Add((key, item, groupTypeId));
            return true;
        }

        public bool ReInsert(Definition key, Binding item) => ReInsert(key, item, GroupTypeId.Other);

        public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
        {
            int i = _vinculos.FindIndex(v => v.Definicao.Name == key.Name);
            if (i < 0) return false;
            _vinculos[i] = (_vinculos[i].Definicao, item, groupTypeId);
            return true;
        }

        public DefinitionBindingMapIterator ForwardIterator() => new(_vinculos.Select(v => (v.Definicao, v.Vinculo)).ToList());
    }

    public class DefinitionBindingMapIterator
    {
        private readonly List<(Definition, Binding)> _itens;
        private int _i = -1;

        internal DefinitionBindingMapIterator(List<(Definition, Binding)> itens) => _itens = itens;

        public bool MoveNext() => ++_i < _itens.Count;
        public Definition Key => _itens[_i].Item1;
        public object Current => _itens[_i].Item2;
    }

    public partial class Document
    {
        private BindingMap? _parametrosDoProjeto;

        public BindingMap ParameterBindings => _parametrosDoProjeto ??= new BindingMap(this);
        public Autodesk.Revit.ApplicationServices.Application Application { get; } = new();
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB;

    public class Application
    {
        public string SharedParametersFilename { get; set; } = "";

        public Autodesk.Revit.Creation.Application Create { get; } = new();

        /// <summary>Null when no file is set or the file does not exist.</summary>
        public DefinitionFile? OpenSharedParameterFile()
            => string.IsNullOrEmpty(SharedParametersFilename) || !File.Exists(SharedParametersFilename)
                ? null
                : new DefinitionFile(SharedParametersFilename);
    }
}

namespace Autodesk.Revit.Creation
{
    using Autodesk.Revit.DB;

    /// <summary>Revit's factory for application-level objects.</summary>
    public class Application
    {
        public CategorySet NewCategorySet() => new();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new(categorySet);
        public TypeBinding NewTypeBinding() => new(new CategorySet());
    }
}
