// Stand-in for the Zenject dependency injection framework: [Inject] fields, properties and methods, the DiContainer
// with the binders that SimuMine calls, installers and the SceneContext that runs them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Zenject
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Constructor)]
    public class InjectAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Field | AttributeTargets.Property)]
    public class InjectOptionalAttribute : Attribute { }

    public class ZenjectException : Exception
    {
        public ZenjectException(string message) : base(message) { }
    }

    public interface IInitializable
    {
        void Initialize();
    }

    public interface IFactory<in P1, in P2, out T>
    {
        T Create(P1 param1, P2 param2);
    }

    public abstract class Installer
    {
        [Inject] protected DiContainer Container;
        public abstract void InstallBindings();
    }

    public class MonoInstaller : MonoBehaviour
    {
        protected internal DiContainer Container { get; internal set; }
        public virtual void InstallBindings() { }
    }

    public class SceneContext : MonoBehaviour
    {
        public DiContainer Container { get; private set; }

        /// <summary>A new container, this object's MonoInstallers installed and injected, then every IInitializable initialized.</summary>
        public void Run()
        {
            Container = new DiContainer();
            var installers = GetComponents<MonoInstaller>();
            foreach (var installer in installers)
            {
                installer.Container = Container;
                installer.InstallBindings();
            }
            foreach (var installer in installers) Container.Inject(installer);
            foreach (var initializable in Container.ResolveAll<IInitializable>()) initializable.Initialize();
        }
    }

    public class DiContainer
    {
        private readonly List<Binder> bindings = new List<Binder>();
        internal readonly Dictionary<Type, object> singles = new Dictionary<Type, object>();

        public Binder Bind<TContract>() => Add(new Binder(this, typeof(TContract)) { contracts = { typeof(TContract) } });

        public Binder BindInterfacesTo<T>() => Add(new Binder(this, typeof(T)) { contracts = typeof(T).GetInterfaces().ToList() });

        public Binder BindIFactory<P1, P2, T>() => Bind<IFactory<P1, P2, T>>();

        private Binder Add(Binder binder)
        {
            bindings.Add(binder);
            return binder;
        }

        public void Install<TInstaller>() where TInstaller : Installer => ((Installer)Instantiate(typeof(TInstaller))).InstallBindings();

        public T InstantiateComponent<T>(GameObject gameObject) where T : Component => (T)Inject(gameObject.AddComponent(typeof(T)));

        public T Resolve<T>() => (T)Resolve(typeof(T), false);
        public T TryResolve<T>() where T : class => (T)Resolve(typeof(T), true);
        public List<T> ResolveAll<T>() => bindings.Where(b => b.contracts.Contains(typeof(T))).Select(b => (T)b.GetInstance()).ToList();

        internal object Resolve(Type type, bool optional)
        {
            if (type == typeof(DiContainer)) return this;
            // When several bindings match, the first one is taken; Zenject throws when it finds
            // more than one match.
            var binding = bindings.FirstOrDefault(b => b.contracts.Contains(type));
            if (binding == null && !optional) throw new ZenjectException($"Unable to resolve '{type.Name}'");
            return binding?.GetInstance();
        }

        internal object Instantiate(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            return Inject(constructor.Invoke(Arguments(constructor)));
        }

        private object[] Arguments(MethodBase method) =>
            method.GetParameters().Select(p => Resolve(p.ParameterType, p.IsDefined(typeof(InjectOptionalAttribute)))).ToArray();

        /// <summary>Fills the [Inject] fields and properties, then calls the [Inject] methods, base classes first.</summary>
        public object Inject(object target)
        {
            const BindingFlags members = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var types = new List<Type>();
            for (var t = target.GetType(); t != null && t != typeof(object); t = t.BaseType) types.Insert(0, t);
            foreach (var t in types)
            {
                foreach (var field in t.GetFields(members).Where(f => f.IsDefined(typeof(InjectAttribute))))
                    field.SetValue(target, Resolve(field.FieldType, field.IsDefined(typeof(InjectOptionalAttribute))));
                foreach (var property in t.GetProperties(members).Where(p => p.IsDefined(typeof(InjectAttribute))))
                    property.SetValue(target, Resolve(property.PropertyType, property.IsDefined(typeof(InjectOptionalAttribute))));
                foreach (var method in t.GetMethods(members).Where(m => m.IsDefined(typeof(InjectAttribute))))
                    method.Invoke(target, Arguments(method));
            }
            return target;
        }
    }

    /// <summary>One binding: its contracts, where its instance comes from, and the instance once made.</summary>
    public class Binder
    {
        private readonly DiContainer container;
        internal List<Type> contracts = new List<Type>();
        private Type concrete;
        private Func<object> source;
        private string gameObjectName, groupName;
        private object instance;
        private bool single;

        internal Binder(DiContainer container, Type concrete)
        {
            this.container = container;
            this.concrete = concrete;
            source = () => container.Instantiate(this.concrete);
        }

        public Binder To<TConcrete>()
        {
            concrete = typeof(TConcrete);
            return this;
        }

        public Binder FromInstance(object value)
        {
            source = () => value;
            return this;
        }

        public Binder FromResolve()
        {
            source = () => container.Resolve(concrete, false);
            return this;
        }

        public Binder FromFactory<TFactory>()
        {
            concrete = typeof(TFactory);
            return this;
        }

        public Binder FromNewComponentOnNewGameObject()
        {
            source = () =>
            {
                var gameObject = new GameObject(gameObjectName ?? concrete.Name);
                if (groupName != null)
                {
                    var group = GameObject.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == groupName && t.parent == null)
                                ?? new GameObject(groupName).transform;
                    gameObject.transform.SetParent(group);
                }
                return container.Inject(gameObject.AddComponent(concrete));
            };
            return this;
        }

        public Binder FromNewComponentOn(GameObject gameObject)
        {
            source = () => container.Inject(gameObject.AddComponent(concrete));
            return this;
        }

        public Binder WithGameObjectName(string name)
        {
            gameObjectName = name;
            return this;
        }

        public Binder UnderTransformGroup(string name)
        {
            groupName = name;
            return this;
        }

        public Binder AsSingle()
        {
            single = true;
            return this;
        }

        internal object GetInstance()
        {
            // Every binding keeps its first instance even without AsSingle, whereas in Zenject a
            // binding with no scope is transient and gives a new instance on each resolve.
            if (instance != null) return instance;
            if (single && container.singles.TryGetValue(concrete, out instance)) return instance;
            instance = source();
            if (single) container.singles[concrete] = instance;
            return instance;
        }
    }
}
