using System.Threading;
using System.Collections.Generic;
using com.talrerex.HurricaneXOL.Engine;
namespace Engine.Scene.Actor
{
    /// <summary>
    /// A single instance keeps THREAD_NUM workers alive for the program's lifetime.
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
            /// The main thread sets startmutex to start a frame and waits on endmutex, which the
            /// worker sets once its tasks have run.
            /// </summary>
            public void StartUpdateTask()      //保证不获得false
            {
                while (startmutex.WaitOne())    //主线程通知开始获取
                {
                    //开始执行任务
                    for (int i = startindex; i < endindex; i++)
                    {
                        lock (thetasks)
                        {
                            UpdateTask thetask = thetasks[i];
                        }
                        thetasks[i].DoExecute(deltaTime, viewState);
                    }
                    endmutex.Set();           //通知主线程退出
                }
            }
            public AutoResetEvent startmutex = new AutoResetEvent(false);     //开始线程锁
            public AutoResetEvent endmutex = new AutoResetEvent(false);       //线程锁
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
                _threads[i].Start();                //start the thread
            }
        }
        /// <summary>
        /// The workers wait on their start event for good; as background threads they end with
        /// the process.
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
                    _tts[i].startmutex.Set();    //线程获得通知，开始运行
                }
                for (int i = 0; i < _threads.Length; i++)
                {
                    _tts[i].endmutex.WaitOne();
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
