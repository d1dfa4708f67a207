/*
 * Holds a tree of actors under a root and updates it once per call, one tree level at a time from
 * the root down, after updating the visibility system. The lookup methods find actors by name,
 * either with a recursive search or by following a slash-separated path. Every lookup starts from
 * the scene root when passed a null root.
 */
using System;
using System.Collections.Generic;
using com.talrerex.HurricaneXOL.Engine;
using com.talrerex.HurricaneXOL.Profile;
using Engine.Scene.Actor;



namespace Engine.Scene
{
    /// <summary>
    /// 场景的默认实现，一般情况下可以直接使用
    /// </summary>
    public class Scene : IScene, IDisposable
    {
        private IVisibilitySystem _visSys;        
        IActor _rootActor;

        List<IActor> _actorlist = new List<IActor>();        
        List<UpdateTask> _tasks = new List<UpdateTask>();
        /// <summary>
        /// 每层Actor最多4096个
        /// </summary>
        IActor[] _templist = new IActor[4096];
        /// <summary>
        /// Light group masks: all 32 bits set, or only the low 8 bits.
        /// </summary>
        public static readonly uint AllLightGroups = 0xffffffff;
        public static readonly uint CommonLightGroups = 0xff;
        public Scene(IVisibilitySystem visSys)
        {
            _visSys = visSys;
            _rootActor = new BaseActor(256);
            _rootActor.SetName("root");
            // The root itself is never compared by the name lookups below, which check only its
            // descendants.
            _rootActor.SetIScene(this);            
        }

        public void Update(float deltaTime, ViewState viewState)
        {
            // The visibility system is updated before any actor task or Update runs this frame.
            _visSys.Update(deltaTime);

            PerformanceProfiler.DefaultInstance.BeginProfileElement((int)ProfileElements.Others, 0, "UpdateScene");
            _actorlist.Clear();
            _actorlist.Add(_rootActor);
            // Each pass handles one depth of the tree, and the loop ends when a level has no
            // children.
            while (_actorlist.Count != 0)
            {
                _tasks.Clear();
                foreach (IActor actor in _actorlist)
                {
                    // Actors that return no task are still updated below; only their task step is
                    // skipped.
                    UpdateTask ut = actor.GetTask();
                    if (ut != null)
                    {
                        _tasks.Add(ut);
                    }
                }
                // Ten or more tasks go to the thread manager in one MultiExecute call, and fewer
                // run one after another on this thread; 9 tasks run inline, 10 are handed off.
                if (_tasks.Count >= 10)
                {
                    UpdateTaskThreadManager.Instance.MultiExecute(_tasks, deltaTime, viewState);
                }
                else
                {
                    for (int i = 0; i < _tasks.Count; ++i)
                    {
                        _tasks[i].DoExecute(deltaTime, viewState);
                    }
                }
                foreach (IActor actor in _actorlist)
                {
                    actor.Update(deltaTime, viewState);
                }
                // The level is copied to _templist so _actorlist can be cleared and refilled with
                // the next level; a level of more than 4096 actors makes CopyTo throw
                // ArgumentException.
                _actorlist.CopyTo(_templist);
                int tempCount = _actorlist.Count;
                _actorlist.Clear();
                for (int i = 0; i < tempCount; ++i)
                {
                    IActor temp = _templist[i];
                    for (int j = 0; j < temp.GetChildNum(); ++j)
                        _actorlist.Add(temp.GetChild(j));
                }
            }
            PerformanceProfiler.DefaultInstance.EndProfileElement((int)ProfileElements.Others, 0);
        }        


        public IVisibilitySystem VisibilitySystem
        {
            get { return _visSys; }
        }
        public IActor RootActor
        {
            get { return _rootActor; }
        }
        /// <summary>
        /// Checks every direct child of root before descending into any of them, so a nearer match
        /// wins over a deeper one. If child A has a deep descendant X and child B is named X, B is
        /// returned.
        /// </summary>
        public IActor GetActorByName(string name, IActor root, bool recursive)
        {
            if (root == null)
            {
                root = _rootActor;
            }

            int count = root.GetChildNum();
            for (int i = 0; i < count; ++i)
            {
                IActor actor = root.GetChild(i);
                if (actor.GetName() == name) return actor;
            }
            if (!recursive) return null;

            for (int i = 0; i < count; ++i)
            {
                IActor foundactor = GetActorByName(name, root.GetChild(i), true);
                if (foundactor != null) return foundactor;
            }
            return null;
        }
        /// <summary>
        /// Same search as GetActorByName, but only LightActor instances count; an actor with the
        /// name that is not a LightActor is passed over.
        /// </summary>
        public ILightActor GetLightActorByName(string name, IActor root, bool recursive)
        {
            if (root == null)
            {
                root = _rootActor;
            }

            int count = root.GetChildNum();
            for (int i = 0; i < count; ++i)
            {
                IActor actor = root.GetChild(i);
                if ((actor is LightActor) && actor.GetName() == name) return actor as LightActor;
            }
            if (!recursive) return null;

            for (int i = 0; i < count; ++i)
            {
                LightActor actor = GetLightActorByName(name, root.GetChild(i), true) as LightActor;
                if (actor != null) return actor;
            }
            return null;
        }
        /// <summary>
        /// Appends matches to the caller's list without clearing it. Direct children are added
        /// first, then the results of each subtree in child order.
        /// </summary>
        public void GetActorsByName(string name, IActor root, bool recursive, List<IActor> actors)
        {
            if (root == null)
            {
                root = _rootActor;
            }

            int count = root.GetChildNum();
            for (int i = 0; i < count; ++i)
            {
                IActor actor = root.GetChild(i);
                if (actor.GetName() == name)
                    actors.Add(actor);
            }
            if (!recursive) return;

            for (int i = 0; i < count; ++i)
            {
                GetActorsByName(name, root.GetChild(i), true, actors);
            }
        }

        /// <summary>
        /// Every segment but the last selects the first child with that name, in turn, and the last
        /// segment returns all children with that name. For a/b/c it takes root's first child a,
        /// then that actor's first child b, and returns every child of b named c. A missing middle
        /// segment gives an empty list.
        /// </summary>
        public List<IActor> SelectActors(IActor root, string path)
        {
            if (root == null)
            {
                root = _rootActor;
            }
            List<IActor> result = new List<IActor>();
            // Both slash kinds separate segments; an empty path yields one empty segment, which
            // matches children with an empty name.
            string[] names = path.Split(new char[] { '/', '\\' });
            int i = 0, total = 0;
            while (i < names.Length - 1)
            {
                total = root.GetChildNum();
                bool found = false;
                for (int j = 0; j < total; ++j)
                {
                    IActor actor = root.GetChild(j);
                    if (actor.GetName() == names[i])
                    {
                        i++;
                        root = actor;
                        found = true;
                        break;
                    }
                }
                if (!found) return result;
            }
            total = root.GetChildNum();
            for (int j = 0; j < total; ++j)
            {
                IActor actor = root.GetChild(j);
                if (actor.GetName() == names[i])
                {
                    result.Add(actor);
                }
            }
            return result;
        }
        /// <summary>
        /// Walks the path as SelectActors does but returns the first child matching the last
        /// segment, or null if any segment has no match.
        /// </summary>
        public IActor SelectSingleActor(IActor root, string path)
        {
            if (root == null)
            {
                root = _rootActor;
            }
            string[] names = path.Split(new char[] { '/', '\\' });
            int i = 0, total = 0;
            while (i < names.Length - 1)
            {
                total = root.GetChildNum();
                bool found = false;
                for (int j = 0; j < total; ++j)
                {
                    IActor actor = root.GetChild(j);
                    if (actor.GetName() == names[i])
                    {
                        i++;
                        root = actor;
                        found = true;
                        break;
                    }
                }
                if (!found) return null;
            }
            total = root.GetChildNum();
            for (int j = 0; j < total; ++j)
            {
                IActor actor = root.GetChild(j);
                if (actor.GetName() == names[i])
                {
                    return actor;
                }
            }
            return null;
        }

        public void Dispose()
        {            
        }
    }    
}
