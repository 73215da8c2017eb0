/*
 * Decides whether the current account is locked out and records each login attempt in that
 * account's lockout file. IsAccountLocked receives the result of a login check and serializes
 * access to the file with a named mutex, one per account, so concurrent processes for the same
 * login read and update it one at a time. Inside the lock, GetLockoutStatus applies the counting
 * rules from Lockout and LockoutSettings.
 */
using hb.Helper;
using hb.Model;
using log4net;
using System;
using System.Diagnostics;
using System.Threading;

namespace hb
{
    class LockoutController
    {
        private static readonly ILog log = LogManager.GetLogger("LockoutController");

        private readonly string _mutexName;

        public LockoutController()
        {
            // Backslashes are replaced because a backslash in a mutex name selects a kernel
            // namespace. With one mutex per account, different accounts never wait on each other.
            _mutexName = "RDP Lockout Controller " + Credentials.Current.DomainLogin.Replace("\\", "__");
            log.Debug("Mutex Name: " + _mutexName);
        }

        public bool IsAccountLocked(bool isLoginSuccessful)
        {
            // If lockout is not activated, account is never locked
            if (!LockoutSettings.Instance.IsActivated)
            {
                return false;
            }
            
            // If login is null or empty, account is never locked
            if (string.IsNullOrEmpty(Credentials.Current.Login))
            {
                return false;
            }
            
            bool isAccountLocked = false;

            // The mutex is named and created unowned, so every process using the same login opens
            // the same one.
            using (Mutex mutex = new Mutex(false, _mutexName))
            {
                // blocks the current thread until the current WaitHandle receives a signal or one second.
                if (mutex.WaitOne(TimeSpan.FromSeconds(1), false))
                {
                    Stopwatch stopwatch = new Stopwatch();
                    stopwatch.Start();
                    
                    try
                    {
                        // An exception while reading or writing the file is logged and leaves
                        // isAccountLocked false. The attempt is then not counted and the account
                        // is reported as not locked.
                        isAccountLocked = GetLockoutStatus(isLoginSuccessful);
                    }
                    catch (Exception ex)
                    {
                        log.Error("An error occured while synchronizing mutex");
                        log.Error(ex.ToString());
                    }
                    finally
                    {
                        // Released in finally, so a failing file operation never leaves the mutex
                        // held for the next process.
                        mutex.ReleaseMutex();
                        stopwatch.Stop();
                        log.Debug("Mutex Lock Duration (ms): " + stopwatch.Elapsed.TotalMilliseconds);
                    }
                }
                else
                {
                    // if we got here then it means that another program's instance
                    // is executing right now
                    log.Warn("Failed to acquire exclusive access to the lockout file");
                    // A timeout counts as locked, so a lock file held too long refuses the login
                    // instead of letting it through uncounted.
                    isAccountLocked = true;
                }
            }
            
            log.Debug("Is Locked: " + isAccountLocked);
            return isAccountLocked;
        }

        /// <summary>
        /// With the defaults (Limit 3, Interval 900 s, Period 1800 s), failures at 0, 100 and 200 s
        /// bring the count to 3, IsLocked turns true and FirstLockout is set at 200 s. A correct
        /// login at 1000 s is still refused and the file is kept, because 800 s ≤ 1800 s. At 2100 s
        /// both windows have passed, IsLocked is false and the file is deleted.
        /// </summary>
        private static bool GetLockoutStatus(bool isLoginSuccessful)
        {
            Lockout lockout = Lockout.Read();

            if (!isLoginSuccessful)
            {
                if (lockout == null)
                {
                    log.Debug("First failed attempt to login");
                    lockout = new Lockout();
                }
                else
                {
                    // A failure outside the interval from the first failure starts a new record
                    // with a count of 1. Any earlier FirstLockout is dropped with the old record.
                    if (!lockout.IsInLockoutInterval)
                    {
                        log.Debug("Lockout interval exceeded");
                        lockout = new Lockout();
                    }
                    else
                    {
                        lockout.ConsecutiveFailures++;
                        log.Debug("Consecutive Failures: " + lockout.ConsecutiveFailures);
                        if (lockout.IsLocked)
                        {
                            // FirstLockout is set only by the failure that first reaches the
                            // limit, so later failures do not extend the lockout period.
                            if (lockout.FirstLockout == null)
                            {
                                lockout.FirstLockout = lockout.Now;
                                log.Debug("First Lockout: " + lockout.FirstLockout);
                            }
                        }
                    }
                }
                
                // Every failed attempt is written back, whether the record is new, reset or
                // incremented.
                Lockout.Write(lockout);
            }
            else
            {
                if (lockout == null)
                {
                    return false;
                }
                else
                {
                    // A successful login clears the record only when it is not locked. A locked
                    // record is kept so the lockout keeps running.
                    if (!lockout.IsLocked)
                    {
                        Lockout.Delete();
                    }
                }
            }
            
            return lockout.IsLocked;
        }
    }
}
