using System.Threading;
using System.Collections.Generic;
using com.talrerex.HurricaneXOL.Engine;
namespace Engine.Scene.Actor
{
    /// <summary>
    /// A single instance keeps THREAD_NUM workers alive for the program's lifetime. MultiExecute
    /// must run on the thread that first touched Instance, because that thread owns every
    /// startmutex.
    /// </summary>
    public class UpdateTaskThreadManager
    {
        public static UpdateTaskThreadManager Instance = new UpdateTaskThreadManager();
        // 保持线程启动
        private class TaskThreadstrcut
        {
            public List<UpdateTask> thetasks;              //实际的tasks
            public int startindex;                         //索引开始
            public int endindex;                           //endpos
            public float deltaTime;
            public ViewState viewState;
            /// <summary>
            /// Mutexes are owned per thread, so each one must be released by the thread that took
            /// it. The worker holds AllreadyStartmutex until it owns endmutex, so the main thread
            /// cannot wait on endmutex before this frame's work has claimed it.
            /// </summary>
            public void StartUpdateTask()      //保证不获得false
            {
                AllreadyStartmutex.WaitOne();
                // Blocks until the main thread releases startmutex. Releasing it at once lets the
                // main thread take it back and park this worker again.
                while (startmutex.WaitOne())    //主线程通知开始获取
                {
                    startmutex.ReleaseMutex();//重新获得回主线程
                    endmutex.WaitOne();             //线程系那个阻塞
                    AllreadyStartmutex.ReleaseMutex(); //线程已经阻塞，通知主线程分配任务
                    //开始执行任务
                    for (int i = startindex; i < endindex; i++)
                    {
                        lock (thetasks)
                        {
                            UpdateTask thetask = thetasks[i];
                        }
                        thetasks[i].DoExecute(deltaTime, viewState);
                    }
                    endmutex.ReleaseMutex();           //通知主线程退出
                    // The main thread releases WaitEndmutex only after retaking startmutex, so the
                    // loop cannot run the same frame twice.
                    WaitEndmutex.WaitOne();            //让主线程获得
                    WaitEndmutex.ReleaseMutex();
                    // Retaken before looping so the next frame begins in the same ownership state
                    // as the first.
                    AllreadyStartmutex.WaitOne();          //开始释放
                }
            }
            public Mutex startmutex = new Mutex();     //开始线程锁
            public Mutex endmutex = new Mutex();       //线程锁
            public Mutex AllreadyStartmutex = new Mutex();      //准备阻塞
            public Mutex WaitEndmutex = new Mutex();      //等待阻塞
        };
        private readonly uint THREAD_NUM = 3;               //线程个数
        private Thread[] _threads;
        private TaskThreadstrcut[] _tts;
        public bool UseMultiThread { get; set; }            //是否多线程update
        private UpdateTaskThreadManager()
        {
            Init();
        }
        //线程启动
        private void Init()
        {
            UseMultiThread = false;
            _threads = new Thread[THREAD_NUM];
            _tts = new TaskThreadstrcut[THREAD_NUM];
            for (int i = 0; i < _threads.Length; i++)
            {
                _tts[i] = new TaskThreadstrcut();
                _threads[i] = new Thread(_tts[i].StartUpdateTask);
                _threads[i].Priority = System.Threading.ThreadPriority.AboveNormal;
                _threads[i].Name = string.Format("SceneUpdateID{0}", i);
                // Owning startmutex before Start makes each worker block on its first WaitOne
                // until MultiExecute releases it.
                _tts[i].startmutex.WaitOne();       //先把线程都阻塞掉
                _threads[i].Start();                //start the thread
            }
        }
        /// <summary>
        /// The workers wait on their start mutex for good; as background threads they no longer
        /// keep the process alive and end with it.
        /// </summary>
        public void ReleaseAllThread()
        {
            for (int i = 0; i < _threads.Length; i++)
            {
                _threads[i].IsBackground = true;
            }
        }
        //多线程执行任务，若 UseMultiThread设为true,则分THREAD_NUM个线程执行，否则单线程执行
        public void MultiExecute(List<UpdateTask> thetasks, float deltaTime, ViewState viewState)
        {
            if (UseMultiThread) //线程已经启动
            {
                for (int i = 0; i < _threads.Length; i++)
                {
                    _tts[i].deltaTime = deltaTime;              //保证线程同时开始执行
                    _tts[i].viewState = viewState;
                    // Integer division covers every index exactly once. Example: 10 tasks over 3
                    // threads give [0,3), [3,6), [6,10). An empty list gives empty ranges.
                    _tts[i].startindex = i * thetasks.Count / _threads.Length;
                    _tts[i].endindex = (i + 1) * thetasks.Count / _threads.Length;
                    _tts[i].thetasks = thetasks;         //传入任务
                    // Held by the main thread for the whole frame so a finished worker waits at
                    // WaitEndmutex instead of looping.
                    _tts[i].WaitEndmutex.WaitOne();      //保证之前的线程已经执行结束
                    _tts[i].startmutex.ReleaseMutex();    //线程获得通知，开始运行
                }
                // Returns only once each worker owns its endmutex, so the waits below cover this
                // frame's tasks.
                for (int i = 0; i < _threads.Length; i++)
                {
                    _tts[i].AllreadyStartmutex.WaitOne();  //通知线程已经开始，进入内部线程回调
                    _tts[i].AllreadyStartmutex.ReleaseMutex();
                }
                for (int i = 0; i < _threads.Length; i++)
                {
                    _tts[i].endmutex.WaitOne();
                    _tts[i].endmutex.ReleaseMutex();
                    // startmutex must be owned again before WaitEndmutex is released, or the
                    // worker would loop straight into another run.
                    _tts[i].startmutex.WaitOne();           //让线程继续阻塞 线程都获取true
                    _tts[i].WaitEndmutex.ReleaseMutex();      //这两个之间不能有任何代码 T->F
                }
                return;
            }
            //起不了线程就分配到单一线程执行
            for (int i = 0; i < thetasks.Count; i++)
            {
                thetasks[i].DoExecute(deltaTime, viewState);
            }
        }
    }
}
