/*
 * Drives a skeleton animation instance by stepping through a per-frame pose key table and
 * cross-fading two static tracks. ChangeToPoseKeyIndex installs a table and can swap the tracks to
 * another motion's skeleton. UpdateAnimation first consumes halt time and scales by speed.
 * CalcTime then advances _poseindex and _poseindexnext across keys and handles the loop markers,
 * and each track gets its pose and weight from _time/_keytime. In snapshot mode the outgoing pose
 * is a captured snapshot whose weight fades out; otherwise the previous table is kept in
 * motionBlendsrc and played on actionTracksrc.
 */
using System;
using Microsoft.Xna.Framework;
using Engine.Base;

namespace Engine.Animation
{
    public class ActorMotionControl
    {
        /// <summary>
        /// One motion's pose table, indexed by frame: posekeyindex holds the pose key shown at each
        /// frame, or -1 where the frame has no key, and poseMirror is compared with ismirror to
        /// pick the mirrored or plain sample of that key.
        /// </summary>
        private struct MotionBlend
        {
            public string animationstring;
            public int[] posekeyindex;
            public bool[] poseMirror; 
            public float[] poserotation;
            public bool ismirror;
            
        }
        /// <summary>
        /// Length of one frame; every time computation multiplies it by 0.001, so with the default
        /// 20 one frame lasts 0.02 time units.
        /// </summary>
        private int _framedelay = 20; 
        /// <summary>
        /// When set, a pose key maps straight to track position key/(samples-1) instead of going
        /// through the doubled mirror sample index and the skeleton's key table.
        /// </summary>
        private bool _ignoreMirrorIndex;
        private float _speed = 1.0f;
        /// <summary>
        /// Starts paused, so UpdateAnimation adds no time until a mode is set; GetNextKey and
        /// GetPreviewKey stop at the table ends in Pause and PlayOnce and wrap only in PlayLoop.
        /// </summary>
        private PlayMode _currentplaymode = PlayMode.Pause;  
        /// <summary>
        /// Loop markers as frame numbers, -1 meaning unset; CalcTime restarts at the start frame,
        /// or holds on the end frame when only the end is set.
        /// </summary>
        private int _loopstartframe = -1;
        private int _loopendframe = -1;
        private SkeletonAnimationInstance _animationinstance;
        public delegate void OnStartLoop(); 
        /// <summary>
        /// Called from CalcTime each time playback moves off the loop end frame, before the restart
        /// or hold.
        /// </summary>
        public OnStartLoop _startloop; 

        /// <summary>
        /// Track holding the outgoing motion in non-snapshot mode; ChangeToPoseKeyIndex moves the
        /// old first track here when it switches motions.
        /// </summary>
        public ISkeletonAnimationTrack actionTracksrc;
        public Skeleton skeletonsrc;
        /// <summary>
        /// The two tracks of the current motion: the first plays the pose at _poseindex with weight
        /// 1-blend, the second the pose at _poseindexnext with weight blend.
        /// </summary>
        public ISkeletonAnimationTrack actionTrackcurfirst;
        public Skeleton skeletoncur;
        public ISkeletonAnimationTrack actionTrackcursecond;

        /// <summary>
        /// Table of the motion being faded out in non-snapshot mode; assigning motionBlendcur to it
        /// copies the struct, so it keeps the old arrays when motionBlendcur's fields are replaced.
        /// </summary>
        private MotionBlend motionBlendsrc = new MotionBlend(); 
        private MotionBlend motionBlendcur = new MotionBlend();
        /// <summary>
        /// Frame indices of the current and next keyed frame; -1 in _poseindex means there is no
        /// outgoing key and the snapshot stands in for it.
        /// </summary>
        private int _poseindex = 0;
        private int _poseindexnext= 0;
        /// <summary>
        /// True while the outgoing pose still comes from the previous motion's table; CalcTime
        /// clears it once the first key is reached.
        /// </summary>
        private bool _inanimationchange = false;
        /// <summary>
        /// A positive value fades the snapshot out over that time; a negative one fades it over the
        /// first key only; zero turns the snapshot weight off.
        /// </summary>
        private float _animationChangeTotalTime = 0.2f; 
        /// <summary>
        /// Time since the last change, added up by GetSnapShotWeight.
        /// </summary>
        private float _animationChangeCurTime = 0.0f;
        /// <summary>
        /// _time is the time spent in the current key segment and _keytime that segment's length;
        /// the blend between the two tracks is _time/_keytime.
        /// </summary>
        private float _time = 0.0f;
        private float _keytime = 0.0f; 
        private float _currentbodyrotation = 0.0f;
        private ResourceManager _resMgr = null;  

        public void SetIgnoreMirrorIndex(bool on)
        {
            _ignoreMirrorIndex = on;
        }

        public float CurrentBodyRotation
        {
            get { return _currentbodyrotation; }
        }


        /// <summary>
        /// Expects the instance to hold at least two tracks, with tracks 0 and 1 castable to
        /// SkeletonAnimationTrack since the cast results are dereferenced. The source and first
        /// current track both start as track 0 until a motion change separates them.
        /// </summary>
        public ActorMotionControl(SkeletonAnimationInstance instance, ResourceManager resMgr)
        {
            _animationinstance = instance; 
          
            actionTracksrc =  _animationinstance.GetAnimationTrackByIndex(0);
            skeletonsrc = (actionTracksrc as SkeletonAnimationTrack).Skeleton;

            actionTrackcurfirst = _animationinstance.GetAnimationTrackByIndex(0);

            actionTrackcursecond = _animationinstance.GetAnimationTrackByIndex(1);
            skeletoncur = (actionTrackcurfirst as SkeletonAnimationTrack).Skeleton;
            _resMgr = resMgr;
            _animationinstance.EnableSnapShot();

        }

        public bool UseSnapShot { get; set; } 

        /// <summary>
        /// Loop play never ends and Pause always counts as ended; in PlayOnce the end is reached
        /// when CalcTime has settled both indices on the same frame and it is the last one, which
        /// is where GetNextKey stops.
        /// </summary>
        public bool IsAnimationEnd()
        {
            if (_currentplaymode == PlayMode.PlayLoop)
                return false;
            else if (_currentplaymode == PlayMode.Pause)
                return true;

            //play once
            if (_poseindex == _poseindexnext && _poseindexnext + 1 >= motionBlendcur.posekeyindex.Length)
                return true;
            return false; 
        }

        /// <summary>
        /// Hashes the name with the same Utility.GetStringHash used when ChangeToPoseKeyIndex adds
        /// tracks, so a motion name finds its first track and name+"Next" its second.
        /// </summary>
        public ISkeletonAnimationTrack GetAnimationTrackByID(string motionID)
        {
            return _animationinstance.GetAnimationTrackByID(Utility.GetStringHash(motionID));
        }
        private bool insnaptest = false; 
        /// <summary>
        /// Captures a snapshot and makes UpdateAnimation hold the snapshot weight at 1 until
        /// SnapShotTest2 clears the flag.
        /// </summary>
        public void SnapShotTest()
        {
           _animationinstance.Snapshot(); 
            insnaptest = true; 
        }
        public void SnapShotTest2()
        {
            insnaptest = false; 
        }
        /// <summary>
        /// Restarts the current table at startframe without swapping motions; time -1 makes the
        /// snapshot fade over the first key only.
        /// </summary>
        public bool ChangeToPoseKeyIndex(int startframe,bool needClearLoop)
        {
            return ChangeToPoseKeyIndex("", motionBlendcur.posekeyindex, motionBlendcur.poseMirror, motionBlendcur.poserotation, startframe, motionBlendcur.ismirror, -1,needClearLoop);
        }

        /// <summary>
        /// Same restart, but the loop markers are cleared.
        /// </summary>
        public bool ChangeToPoseKeyIndex(int startframe)
        {
            return ChangeToPoseKeyIndex("", motionBlendcur.posekeyindex, motionBlendcur.poseMirror, motionBlendcur.poserotation, startframe, motionBlendcur.ismirror, -1);
        }
        
        public bool ChangeToPoseKeyIndex(string motionname, int[] poseindex, bool[] mirror, float[] bodyrotation, int startframe, bool ismirror, float time)
        {
            return ChangeToPoseKeyIndex(motionname, poseindex, mirror, bodyrotation, startframe, ismirror, time, true); 
        }
        /// <summary>
        /// Installs a pose table and starts it at startframe, clearing loop markers when asked.
        /// Returns false if any step throws, e.g. when the scan for a keyed frame runs past the
        /// table's end.
        /// </summary>
        public bool ChangeToPoseKeyIndex(string motionname, int[] poseindex, bool[] mirror, float[] bodyrotation, int startframe, bool ismirror, float time,bool needClearLoop)
        {
            if (needClearLoop)
            {
                _loopendframe = -1;
                _loopstartframe = -1; 
            }
                try
                {
                    if (UseSnapShot)
                    {
                        // An empty name or the same motion keeps the current tracks, so only the
                        // pose is captured for the fade.
                        if (motionname == "" || motionname == motionBlendcur.animationstring)
                        {
                            _animationinstance.Snapshot();
                            _inanimationchange = true;
                        }
                        else
                        {
                            // A new motion replaces both current tracks with tracks on the named
                            // skeleton, with IDs hashed from the name and from name+"Next"; the
                            // snapshot taken first keeps the old pose available for blending.
                            _animationinstance.Snapshot();
                            if (actionTrackcursecond != null)
                                _animationinstance.RemoveAnimationTrack(actionTrackcursecond);
                            if (actionTrackcurfirst != null)
                                _animationinstance.RemoveAnimationTrack(actionTrackcurfirst);
                           Skeleton  skl = _resMgr.GetSkeletonByName(motionname, false);
                            actionTrackcurfirst = _animationinstance.AddAnimationTrackWithID(Utility.GetStringHash(motionname), skl);
                            skeletoncur = skl; 
                            actionTrackcursecond = _animationinstance.AddAnimationTrackWithID(Utility.GetStringHash(motionname + "Next"), skl);
                        }

                            // A negative time leaves _animationChangeCurTime alone;
                            // UpdateAnimation does not read it then, because it fades over the
                            // first key instead.
                            _animationChangeTotalTime = time;
                            if (time >= 0)
                            {
                                _animationChangeCurTime = 0; 
                            }
                            motionBlendcur.posekeyindex = poseindex;
                            motionBlendcur.poseMirror = mirror; 
                            motionBlendcur.poserotation = bodyrotation; 
                            motionBlendcur.ismirror = ismirror;

                            // Skips frames with no key: with startframe 2 and entries 2 and 3
                            // equal to -1, i becomes 4.
                            int i = startframe;
                            if (poseindex.Length != 0)
                            {
                                while (poseindex[i] == -1)
                                {
                                    i++;
                                }
                            }

                            // -1 marks the outgoing side as the snapshot, so the first segment
                            // blends from the snapshot to the pose at i.
                            _poseindex = -1;
                            _poseindexnext = i;
                            _time = 0.0f;


                            // The first segment counts the skipped frames plus one: 3 frames in
                            // the example, 0.06 with the default delay.
                            _keytime = (i - startframe + 1) * (float)_framedelay * 0.001f;

                            _active = true;
                            if (poseindex.Length != 0)
                            {
                                // Applies the first pose at once instead of waiting for the next
                                // update.
                                UpdateAnimation(0);
                            }

                            return true;
                    }
                    else// not snapshot
                    {
                        if (motionname == "" || motionname == motionBlendcur.animationstring)
                        { }
                        else
                        {
                            // Non-snapshot switch: the old source and old second tracks are
                            // removed, and the old first track becomes the source, along with its
                            // skeleton.
                            if (actionTracksrc != null)
                                _animationinstance.RemoveAnimationTrack(actionTracksrc);
                            if (actionTrackcursecond != null)
                                _animationinstance.RemoveAnimationTrack(actionTrackcursecond);
                            actionTracksrc = actionTrackcurfirst;
                            skeletonsrc = skeletoncur;

                           Skeleton skl = _resMgr.GetSkeletonByName(motionname, false);
                            actionTrackcurfirst = _animationinstance.AddAnimationTrackWithID(Utility.GetStringHash(motionname), skl);
                            skeletoncur = skl;
                            actionTrackcursecond = _animationinstance.AddAnimationTrackWithID(Utility.GetStringHash(motionname + "Next"), skl);

                        }

                        // On the first table there is nothing to fade from, so the new table is
                        // stored as current first and then copied to the source below.
                        if (motionBlendcur.posekeyindex == null)
                        {
                            motionBlendcur.posekeyindex = poseindex;
                            motionBlendcur.poseMirror = mirror; 
                            motionBlendcur.poserotation = bodyrotation; 
                            motionBlendcur.ismirror = ismirror;
                        }


                        // Chooses the outgoing pose: past 40% of the segment the next key is
                        // nearer, so it becomes _poseindex; e.g. _time 0.03 of _keytime 0.05 gives
                        // 0.6. While already changing and at or below 40%, the earlier source
                        // table is kept.
                        if (_inanimationchange)
                        {
                            if (_keytime == 0)
                                motionBlendsrc = motionBlendcur;
                            else if (_time / _keytime > 0.4)
                            {
                                _poseindex = _poseindexnext;
                                motionBlendsrc = motionBlendcur;
                            }
                        }
                        else
                        {
                            if (_keytime == 0)
                                motionBlendsrc = motionBlendcur;
                            else if (_time / _keytime > 0.4)
                            {
                                _poseindex = _poseindexnext;
                                motionBlendsrc = motionBlendcur;
                            }
                            else
                            {
                                motionBlendsrc = motionBlendcur;
                            }
                        }
                        // _poseindex stays as chosen above and indexes motionBlendsrc, while
                        // _poseindexnext below indexes the new table.
                        _inanimationchange = true;
                        motionBlendcur.posekeyindex = poseindex;
                        motionBlendcur.poseMirror = mirror; 
                        motionBlendcur.poserotation = bodyrotation; 
                        motionBlendcur.ismirror = ismirror;

                        int i = startframe;
                        while (poseindex[i] == -1)
                        {
                            i++;
                        }

                        _poseindexnext = i;

                        _time = 0.0f;
                        // Same segment length as the snapshot branch: skipped frames plus one.
                        _keytime = (i - startframe + 1) * (float)_framedelay * 0.001f;
                        _active = true;
                        if (poseindex.Length != 0)
                        {
                            UpdateAnimation(0);
                        }

                        return true;
                    }
                }
                    catch (Exception)
                {
                    return false; 
                }
           
        }
        /// <summary>
        /// Scales elapsed and segment time by new/old delay so the blend fraction is unchanged:
        /// going from 20 to 40 turns _time 0.01 of 0.06 into 0.02 of 0.12.
        /// </summary>
        public void SetFrameDelay(int framedelay)
        {
            float t =(float) framedelay / (float)_framedelay;
            _time = t * _time;
            _keytime = t * _keytime;
            _framedelay = framedelay; 
        }

        public void SetPlaySpeed(float speed)
        {
            _speed = speed; 
        }

        public void SetPlayMode(PlayMode p)
        {
            _currentplaymode = p; 
        }
        public PlayMode GetPlayMode()
        {
            return _currentplaymode; 
        }
        /// <summary>
        /// Turns a sample index into a position along the track as times[i]/times[last], clamped to
        /// 1 past the end and 0 below zero; with times ending in 100 and times[7] = 70, index 7
        /// gives 0.7.
        /// </summary>
        private float GetPercentage(int poseindex,int[] times)
        {
            if (poseindex >=times.Length)
            {
                return 1.0f;
            }
            if (poseindex <0)
            {
                return 0f;
            }
            int keytotaltime = times[times.Length - 1];
            return (float)times[poseindex] / (float)keytotaltime;
        }
        /// <summary>
        /// Advances playback by time and poses both tracks; does nothing until a table has been
        /// installed.
        /// </summary>
        public void UpdateAnimation(float time)
        {
            if (motionBlendcur.posekeyindex == null)
                return;

            //frame halt handled
            UpdateHaltAnimation(ref time);
            time *= _speed;
            if(_currentplaymode == PlayMode.Pause)
                time = 0.0f;
            CalcTime(time);


            if (UseSnapShot)
            {
                float blend;
                // With no outgoing key the second track gets full weight and the snapshot weight
                // alone provides the blend.
                if (_poseindex != -1)
                    blend = _time / _keytime;
                else
                    blend = 1;

                // Snapshot weight is forced to 1 in test mode. A negative change time fades it as
                // 1-_time/_keytime over the first segment only, a positive one fades it over that
                // many time units, and zero turns it off.
                if (insnaptest)
                    _animationinstance.SetSnapshotBlend(1.0f);
                else if (_animationChangeTotalTime < 0.0f && _poseindex == -1)
                    _animationinstance.SetSnapshotBlend(1.0f - _time / _keytime);
                else if (_animationChangeTotalTime > 0.0f)
                {
                    float snapshotweight = GetSnapShotWeight(time);
                    _animationinstance.SetSnapshotBlend(snapshotweight);
                }
                else
                {
                    _animationinstance.SetSnapshotBlend(0.0f);
                }


                if (_ignoreMirrorIndex)
                {
                    // Weight 0 keeps the first track out of the mix while there is no outgoing
                    // key.
                    if (_poseindex == -1)
                        actionTrackcurfirst.PlayStatic(0, 0);
                    else
                    actionTrackcurfirst.PlayStatic((float)motionBlendcur.posekeyindex[_poseindex == -1 ? (int)_poseindexnext : (int)_poseindex] / (float)(actionTrackcurfirst.GetTotalSamples() - 1), 1.0f - blend);
                    // Mirror-free mapping: key 5 on an 11-sample track sits at 5/10 = 0.5.
                    actionTrackcursecond.PlayStatic((float)motionBlendcur.posekeyindex[_poseindexnext] / (float)(actionTrackcursecond.GetTotalSamples() - 1), blend);
                }

                else
                {
                    int v0, v1;

                    if (_poseindex != -1)
                    {

                        // The sample index is key*2, plus 1 when the frame's mirror flag differs
                        // from the motion's: key 3 with a differing flag reads sample 7.
                        if (motionBlendcur.poseMirror[(int)_poseindex] == motionBlendcur.ismirror)
                            v0 = 0;
                        else
                            v0 = 1;

                        actionTrackcurfirst.PlayStatic(GetPercentage(motionBlendcur.posekeyindex[_poseindex] * 2 + v0, skeletoncur.GetKeyIndex()), 1.0f - blend);
                    }
                    else
                    {
                        actionTrackcurfirst.PlayStatic(0, 0);
                    }
                    if (motionBlendcur.poseMirror[(int)_poseindexnext] == motionBlendcur.ismirror)
                        v1 = 0;
                    else
                        v1 = 1;

                    actionTrackcursecond.PlayStatic(GetPercentage(motionBlendcur.posekeyindex[_poseindexnext] * 2 + v1, skeletoncur.GetKeyIndex()), blend);
                }
            }
            else
            {
                // Here blend is read straight from the segment, without the -1 check of the
                // snapshot branch.
                float blend = _time / _keytime;
                if (_ignoreMirrorIndex)
                {
                    actionTrackcurfirst.PlayStatic((float)motionBlendcur.posekeyindex[_poseindex] / (float)(actionTrackcurfirst.GetTotalSamples() - 1), 1.0f - blend);
                    actionTrackcursecond.PlayStatic((float)motionBlendcur.posekeyindex[_poseindexnext] / (float)(actionTrackcursecond.GetTotalSamples() - 1), blend);
                }

                else
                {
                    int v0, v1;
                    // During a change the outgoing pose is read from the previous table on the
                    // source track and the current first track is silenced; otherwise the source
                    // track is silenced.
                    if (_inanimationchange)
                    {
                        if (motionBlendsrc.poseMirror[(int)_poseindex] == motionBlendsrc.ismirror)
                            v0 = 0;
                        else
                            v0 = 1;
                        actionTrackcurfirst.PlayStatic(0, 0);
                        actionTracksrc.PlayStatic(GetPercentage(motionBlendsrc.posekeyindex[_poseindex] * 2 + v0, skeletonsrc.GetKeyIndex()), 1.0f - blend);

                    }
                    else
                    {
                        if (motionBlendcur.poseMirror[(int)_poseindex] == motionBlendcur.ismirror)
                            v0 = 0;
                        else
                            v0 = 1;
                        actionTracksrc.PlayStatic(0, 0);
                        actionTrackcurfirst.PlayStatic(GetPercentage(motionBlendcur.posekeyindex[_poseindex] * 2 + v0, skeletoncur.GetKeyIndex()), 1.0f - blend);

                    }

                    if (motionBlendcur.poseMirror[(int)_poseindexnext] == motionBlendcur.ismirror)
                        v1 = 0;
                    else
                        v1 = 1;

                    actionTrackcursecond.PlayStatic(GetPercentage(motionBlendcur.posekeyindex[_poseindexnext] * 2 + v1, skeletoncur.GetKeyIndex()), blend);
                }
            }
        }

        /// <summary>
        /// Adds time to the segment and crosses as many keys as it covers; the loop ends only if
        /// _keytime is above zero, which a positive frame delay and a non-empty table give.
        /// </summary>
        private void CalcTime(float time)
        {
            int oldframe = GetAnimationFrame();
            float oldKeyTime = _keytime;
            int oldPoseIndex = _poseindex;
            int oldPoseIndexNext = _poseindexnext;

            _time = _time + time;

            while (_time >= _keytime)
            {
                _inanimationchange = false; 

                _time = _time - _keytime;

                _poseindex = _poseindexnext;
                _poseindexnext = GetNextKey((int)_poseindex);

                // A next key at or before the current one means wrap or end: with 10 frames, 8 to
                // 2 spans 2-8+10 = 4 frames. At the end in PlayOnce, where GetNextKey returns the
                // same frame, the segment spans the whole table.
                if (_poseindexnext > _poseindex)
                    _keytime = (float)((_poseindexnext - _poseindex) * _framedelay) * 0.001f;
                else
                    _keytime = (float)((_poseindexnext - _poseindex + motionBlendcur.posekeyindex.Length) * _framedelay) * 0.001f;
            }


            int framenow = GetAnimationFrame();
            // Loop markers are checked when the frame number changes, or while parked on the end
            // frame once play has ended.
            if (oldframe != framenow ||(framenow == _loopendframe && IsAnimationEnd()))
            {
                if (_loopendframe != -1 && oldframe == _loopendframe)
                {
                    if (this._startloop != null)
                        _startloop();

                    // End frame only: _time is set back from the segment end by the frames between
                    // the loop end and the next key, using the _keytime reached in this step. With
                    // delay 20, next key 10 and end 7 that is 0.06 before the end. The segment and
                    // indices from before the step are then restored. Otherwise playback restarts
                    // at the start frame with the markers kept.
                    if (_loopstartframe == -1)
                    {
                        _time = _keytime - (float)_framedelay * 0.001f * (_poseindexnext - _loopendframe);

                        _keytime = oldKeyTime;
                        _poseindex = oldPoseIndex;
                        _poseindexnext = oldPoseIndexNext;
                    }
                    else
                        ChangeToPoseKeyIndex(_loopstartframe,false);
                }
            }
        }

        /// <summary>
        /// Adds time to the change clock and returns a snapshot weight falling linearly from 1 to
        /// 0: with total 0.2 and 0.05 elapsed it gives 0.75; past the total it is 0. Each call
        /// counts its time, so it runs once per update.
        /// </summary>
        private float GetSnapShotWeight(float time)
        {
            _animationChangeCurTime += time;
            if (_animationChangeCurTime > _animationChangeTotalTime)
                return 0.0f;
            else
                return 1.0f - Math.Min(_animationChangeCurTime / _animationChangeTotalTime, 1);
        }

        #region frame halt
        private float _frameHaltTime;
        public float HaltTime
        {
            get { return _frameHaltTime; }
            set { _frameHaltTime = value; }
        }

        /// <summary>
        /// Spends the halt before any playback time: halt 0.05 with delta 0.016 leaves halt 0.034
        /// and delta 0; halt 0.01 leaves delta 0.006.
        /// </summary>
        private void UpdateHaltAnimation(ref float time)
        {
            if (_frameHaltTime > 0.0f)
            {
                if (_frameHaltTime >= time)
                {
                    _frameHaltTime -= time;
                    time = 0;
                }
                else
                {
                    time = time - _frameHaltTime;
                    _frameHaltTime = 0.0f;
                }
            }
        }
        #endregion

        /// <summary>
        /// Mirror bit for the outgoing key, read from the source table while changing; 0 when there
        /// is no outgoing key.
        /// </summary>
        private int GetMirror()
        {
            if (_poseindex == -1)
                return 0;

            int v0;
            if (_inanimationchange)
            {
                v0 = motionBlendsrc.poseMirror[(int)_poseindex] == motionBlendsrc.ismirror ? 0 : 1;
            }
            else
            {
                if (motionBlendcur.poseMirror[(int)_poseindex] == motionBlendcur.ismirror)
                    v0 = 0;
                else
                    v0 = 1;
            }

            return v0; 
        }

        /// <summary>
        /// Mirror bit for the next key, always from the current table.
        /// </summary>
        private int GetMirrorNext()
        {
            int v1;
            if (motionBlendcur.poseMirror[(int)_poseindexnext] == motionBlendcur.ismirror)
                v1 = 0;
            else
                v1 = 1;
            return v1; 
        }
        /// <summary>
        /// Set by ChangeToPoseKeyIndex when it installs a table.
        /// </summary>
        private bool _active = false; 
        public bool Active
        {
            get 
            {
                return _active; 
            }
        }
        /// <summary>
        /// Walks back to the nearest keyed frame before index. In PlayOnce and Pause it stops at
        /// frame 0 even if that frame has no key; in PlayLoop it wraps to the last frame and keeps
        /// walking back, so the table needs at least one key.
        /// </summary>
        private int GetPreviewKey(int index)
        {
            int pre = 1;
            while (true)
            {
                if (_currentplaymode == PlayMode.PlayOnce  || _currentplaymode == PlayMode.Pause)
                {
                    if (index - pre < 0)
                    {
                        pre--;
                        break;
                    }
                }
                if (_currentplaymode == PlayMode.PlayLoop)
                {
                    if (index - pre < 0)
                        pre = index - motionBlendcur.posekeyindex.Length + 1;
                }
                if (motionBlendcur.posekeyindex[index - pre] != -1)
                    break;
                pre++;
            }

            return index - pre;

        }

        /// <summary>
        /// Walks forward to the nearest keyed frame. In PlayOnce and Pause it stops on the last
        /// frame even without a key, and returns index itself when index is already last; in
        /// PlayLoop it wraps to frame 0. With 10 frames, index 7 and frames 8 and 9 empty, PlayOnce
        /// gives 9.
        /// </summary>
        private int GetNextKey(int index)
        {
            int next = 1;
            while (true)
            {
                if (_currentplaymode == PlayMode.PlayOnce || _currentplaymode == PlayMode.Pause)
                {
                    if (index + next >= motionBlendcur.posekeyindex.Length)
                    {
                        next--;
                        break;
                    }
                }
                if (_currentplaymode == PlayMode.PlayLoop)
                {
                    if (index + next >= motionBlendcur.posekeyindex.Length)
                        next = -index;
                }

                if (motionBlendcur.posekeyindex[index + next] != -1)
                    break;
                next++;
            }

            return index + next;
        }



        /// <summary>
        /// Restores playback state directly; _keytime 1 makes _time equal the blend. When the
        /// outgoing key is -1 but a pose is shown, the current pose is captured as a snapshot
        /// first.
        /// </summary>
        public void SetAnimationActionID(int action0, int action1, float blend, bool needsnapshot)
        {
            if (needsnapshot)
            {
                if (action0 == -1 && _poseindex != -1)
                {
                    _animationinstance.Snapshot();
                    SnapShotData ssd = _animationinstance.GetSnapShotData();
                    _animationinstance.SetSnapShotData(ssd);
                }
            }

            _poseindex = action0;
            _poseindexnext = action1;
            _time = blend;
            _keytime = 1.0f;

        }

        /// <summary>
        /// Plays every sample of the current first track as its own frame, unmirrored and with zero
        /// rotation, from frame 0, keeping the current motion and fading the snapshot over the
        /// first key.
        /// </summary>
        public void FullMotion()
        {
            int[] posekeys = new int[actionTrackcurfirst.GetTotalSamples()];
            int i;
            for (i = 0; i < posekeys.Length; i++)
            {
                posekeys[i] = i;
            }
            float[] bodyrotation = new float[posekeys.Length];
            bool[] ismirror = new bool[posekeys.Length];
            ChangeToPoseKeyIndex("", posekeys, ismirror, bodyrotation, 0, false, -1.0f); 
        }

        /// <summary>
        /// Reports the state as sample indices (key*2 plus mirror bit, or raw frame indices when
        /// mirror indexing is off), track IDs and blend. With no outgoing key, action0 and
        /// animation1 are -1 and the snapshot data is returned in ssd; while changing, action0
        /// comes from the source table.
        /// </summary>
        public void GetAnimationActionID(out int action0, out int action1, out float blend, out int animation0, out int animation1, ref SnapShotData ssd)
        {
            if (_ignoreMirrorIndex)
            {
                action0 = (int)_poseindex;
                action1 = (int)_poseindexnext;
                blend = _time / _keytime;

                animation0 = actionTrackcurfirst.ID;
                animation1 = actionTrackcursecond.ID;
                return;
            }
            int v0 = GetMirror();
            int v1 = GetMirrorNext();

            animation0 = actionTrackcurfirst.ID;

            if (_poseindex == -1)
            {
                action0 = -1;
                animation1 = -1;
                ssd = _animationinstance.GetSnapShotData();
            }

            else if (_inanimationchange)
            {
                action0 = motionBlendsrc.posekeyindex[_poseindex] * 2 + v0;
                animation1 = actionTrackcurfirst.ID;
            }
            else
            {
                action0 = motionBlendcur.posekeyindex[_poseindex] * 2 + v0;
                animation1 = actionTrackcursecond.ID;
            }
            action1 = motionBlendcur.posekeyindex[_poseindexnext] * 2 + v1;
            blend = _time / _keytime;

        }

        /// <summary>
        /// Same report without snapshot data: with no outgoing key, or during a change, both
        /// action0 and animation0 are -1.
        /// </summary>
        public void GetAnimationActionID(out int action0, out int action1, out float blend, out int animation0, out int animation1)
        {
            if (_ignoreMirrorIndex)
            {
                action0 = (int)_poseindex;
                action1 = (int)_poseindexnext;
                blend = _time / _keytime;

                animation0 = actionTrackcurfirst.ID;
                animation1 = actionTrackcursecond.ID;
                return;
            }
            int v0 = GetMirror();
            int v1 = GetMirrorNext();

            animation0 = actionTrackcurfirst.ID;

            if (_poseindex == -1 || _inanimationchange)
            {
                action0 = -1;
                animation1 = actionTrackcursecond.ID;
                animation0 = -1;
            }
            else
            {
                action0 = motionBlendcur.posekeyindex[_poseindex] * 2 + v0;
                animation1 = actionTrackcursecond.ID;
            }
            action1 = motionBlendcur.posekeyindex[_poseindexnext] * 2 + v1;
            blend = _time / _keytime;


        }


        public void SetSnapShotData(ref SnapShotData ssd)
        {
            _animationinstance.SetSnapShotData(ssd);
        }

        public void SetTimer(float time)
        {

        }



        /// <summary>
        /// Restarts at startFrame when already past endFrame; the markers are set after the restart
        /// because that call clears them.
        /// </summary>
        public void SetLoopFrame(int startFrame, int endframe)
        {
            if (GetAnimationFrame() > endframe)
                this.ChangeToPoseKeyIndex(startFrame);

            _loopstartframe = startFrame;
            _loopendframe = endframe;
        }

        public void RemoveLoopFrame()
        {
            _loopstartframe = -1; 
            _loopendframe = -1; 
        }

        public void GetLoopFrame(out int startFrame, out int endFrame)
        {
            startFrame = _loopstartframe;
            endFrame = _loopendframe;
        }

        /// <summary>
        /// With no start frame, CalcTime holds on endFrame instead of looping.
        /// </summary>
        public void SetEndFrame(int endFrame)
        {
            _loopstartframe = -1;
            _loopendframe = endFrame;
        }

        /// <summary>
        /// Reduces _time modulo one frame and returns the part covered as a fraction in (0, 1]; the
        /// 0.9999 factor makes an exact multiple give 1, not 0. With delay 20, _time 0.05 gives
        /// about 0.5 and 0.04 about 1.
        /// </summary>
        public float GetAnimationFrameLeftPercentage()
        {
            float oldtime = _time * 0.9999f;
            while (oldtime > 0.0f)
            {
                oldtime -= (float)_framedelay * 0.001f;
            }
            oldtime += (float)_framedelay * 0.001f;
           
            return oldtime / ((float)_framedelay * 0.001f);
        }

        /// <summary>
        /// Maps segment state back to a frame number. Between keys it adds just under one frame
        /// before truncating, so any started frame counts: keys 2 to 5 over 0.06 give 2 at _time 0
        /// and 3 at _time 0.001. Wrapping segments add the table length and fold the result back.
        /// </summary>
        public int GetAnimationFrame()
        {
            if (motionBlendcur.posekeyindex == null)
                return 0;

            if (UseSnapShot)
            {
                float index;
                // No outgoing key: counts whole frames back from the next key, e.g. next 4,
                // _keytime 0.06 and _time 0.01 give 4 - 2 = 2.
                if (_poseindex == -1)
                    return _poseindexnext - (int)((_keytime - _time) * 0.99999f / ((float)_framedelay * 0.001f));

                else if (_poseindexnext > _poseindex)
                    return (int)(_poseindex + ((_poseindexnext - _poseindex) * (_time + (float)_framedelay * 0.00099999f) / _keytime));
                else if (_poseindexnext == _poseindex)
                    return _poseindexnext;
                else
                {
                    index = _poseindex + ((_poseindexnext + motionBlendcur.posekeyindex.Length - _poseindex) * (_time + (float)_framedelay * 0.00099f) / _keytime);
                    int i = (int)index;
                    if (i >= motionBlendcur.posekeyindex.Length)
                        return i - motionBlendcur.posekeyindex.Length;

                    return i;
                }
            }
            else
            {
                if (_inanimationchange)
                    return _poseindexnext - (int)((_keytime - _time) * 0.99999f / ((float)_framedelay * 0.001f));

                else if (_poseindexnext > _poseindex)
                    return (int)(_poseindex + ((_poseindexnext - _poseindex) * (_time + (float)_framedelay * 0.00099999f) / _keytime));
                else if (_poseindexnext == _poseindex)
                    return _poseindexnext;
                else
                {
                    float index = _poseindex + ((_poseindexnext + motionBlendcur.posekeyindex.Length - _poseindex) * (_time + (float)_framedelay * 0.00099f) / _keytime);
                    int i = (int)index;
                    if (i >= motionBlendcur.posekeyindex.Length)
                        return i - motionBlendcur.posekeyindex.Length;

                    return i;
                }
            }

            
        }

        /// <summary>
        /// Places playback on frame index: a keyless frame is bracketed by the keys around it,
        /// while a keyed one starts a segment to the next key, or to itself at the table end. With
        /// keys at 2 and 6, index 4 gives segment 2 to 6, _time 0.04 and _keytime 0.08.
        /// </summary>
        public void SetAnimationFrame(int index)
        {
            if (motionBlendcur.posekeyindex == null)
                return;

            _inanimationchange = false;

            if (motionBlendcur.posekeyindex[index] == -1)
            {
                //find the next one
                _poseindexnext = GetNextKey(index);
                _poseindex = GetPreviewKey(index);
            }
            else
            {
                _poseindexnext = index + 1;
                if (_poseindexnext >= motionBlendcur.posekeyindex.Length)
                {
                    _poseindexnext = index;
                }
                else if (motionBlendcur.posekeyindex[_poseindexnext] == -1)
                {
                    _poseindexnext = GetNextKey(index);
                }
                _poseindex = index;
            }
            int poseindexForCalculate = _poseindexnext;
            // A next key behind the current one wraps, so the table length is added.
            if (_poseindex > _poseindexnext)
            {
                poseindexForCalculate = _poseindexnext + motionBlendcur.posekeyindex.Length;
            }

            if (index < _poseindex)
            {
                _time = (float)(index + motionBlendcur.posekeyindex.Length - _poseindex) * (float)_framedelay * 0.001f;
            }
            else
            {
                _time = (float)(index - _poseindex) * (float)_framedelay * 0.001f;
            }
            // A one-key segment is given one frame's length so _keytime is not zero.
            if (poseindexForCalculate == _poseindex)
                _keytime = (poseindexForCalculate - _poseindex +1) * (float)_framedelay * 0.001f;
            else
                _keytime = (poseindexForCalculate - _poseindex) * (float)_framedelay * 0.001f;
        }

        /// <summary>
        /// Steps only while paused, clamped to the table.
        /// </summary>
        public void NextFrame()
        {
            if (_currentplaymode == PlayMode.Pause)
            {
                int oldindex = GetAnimationFrame();
                oldindex++;
                if (oldindex >= motionBlendcur.posekeyindex.Length)
                    oldindex = motionBlendcur.posekeyindex.Length - 1;
                SetAnimationFrame(oldindex);
            }
        }

        public void BackFrame()
        {
            if (_currentplaymode == PlayMode.Pause)
            {
                int oldindex = GetAnimationFrame();
                oldindex--;
                if (oldindex <= 0)
                    oldindex = 0;
                SetAnimationFrame(oldindex);
            }
        }

        public int[] GetMotionKeysCur()
        {
            return skeletoncur.GetKeyIndex(); 
        }
        /// <summary>
        /// Difference of the last two entries of the current key table; needs at least two entries.
        /// </summary>
        public int GetTicksPerSampleCur()
        {
            return GetMotionKeysCur()
                [GetMotionKeysCur().Length - 1] - GetMotionKeysCur()[GetMotionKeysCur().Length - 2]; 
        }
    }
}
