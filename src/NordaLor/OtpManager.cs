using System;
using System.Collections.Generic;

namespace NordaLor
{
    /// <summary>
    /// Holds 10-character numeric OTPs in a list guarded by otpLock; every member takes that lock.
    /// </summary>
    public class OtpManager
    {
        private readonly List<string> otpList;
        // 私有锁对象
        private readonly object otpLock = new object();

        public OtpManager()
        {
            otpList = new List<string>();
        }

        public void AddOtp(string otp)
        {
            lock (otpLock)
            {
                try
                {
                    if (otpList == null)
                    {
                        throw new NullReferenceException("otpList is null");
                    }

                    // Example: "0123456789" is stored, "12345" is not. long.TryParse's default
                    // style also accepts "-123456789" and " 123456789". Rejected input is only
                    // logged, never thrown. The same OTP can be added twice.
                    if (!string.IsNullOrEmpty(otp) && otp.Length == 10 && long.TryParse(otp, out _))
                    {
                        otpList.Add(otp);
                        Logger.Log($"OtpManager.AddOtp: Added OTP, otpList.Count={otpList.Count}");
                    }
                    else
                    {
                        Logger.Log($"OtpManager.AddOtp: Invalid OTP (Length={otp?.Length})");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Log($"OtpManager.AddOtp error: {ex.Message} | StackTrace: {ex.StackTrace}");
                    throw;
                }
            }
        }

        public bool HasOtp(string otp)
        {
            lock (otpLock)
            {
                try
                {
                    if (otpList == null)
                    {
                        throw new NullReferenceException("otpList is null");
                    }

                    // Uses the same format rule as AddOtp, so a string AddOtp rejects can never be
                    // found.
                    if (string.IsNullOrEmpty(otp) || otp.Length != 10 || !long.TryParse(otp, out _))
                    {
                        Logger.Log("OtpManager.HasOtp: Invalid OTP format");
                        return false;
                    }

                    bool exists = otpList.Contains(otp);
                    Logger.Log($"OtpManager.HasOtp: exists={exists}");
                    return exists;
                }
                catch (Exception ex)
                {
                    Logger.Log($"OtpManager.HasOtp error: {ex.Message} | StackTrace: {ex.StackTrace}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Verification only checks membership. A verified OTP stays valid until ClearOtps runs.
        /// </summary>
        public bool VerifyOtp(string otp)
        {
            return HasOtp(otp);
        }

        public List<string> GetOtps()
        {
            lock (otpLock)
            {
                try
                {
                    if (otpList == null)
                    {
                        throw new NullReferenceException("otpList is null");
                    }

                    // Returns a copy, so callers can enumerate it without holding the lock while
                    // AddOtp or ClearOtps run.
                    var result = new List<string>(otpList);
                    Logger.Log($"OtpManager.GetOtps: Returning {otpList.Count} OTPs");
                    return result;
                }
                catch (Exception ex)
                {
                    Logger.Log($"OtpManager.GetOtps error: {ex.Message} | StackTrace: {ex.StackTrace}");
                    throw;
                }
            }
        }

        public void ClearOtps()
        {
            lock (otpLock)
            {
                try
                {
                    if (otpList == null)
                    {
                        throw new NullReferenceException("otpList is null");
                    }

                    otpList.Clear();
                    Logger.Log("OtpManager.ClearOtps: Cleared OTPs");
                }
                catch (Exception ex)
                {
                    Logger.Log($"OtpManager.ClearOtps error: {ex.Message} | StackTrace: {ex.StackTrace}");
                    throw;
                }
            }
        }

        public int Count
        {
            get
            {
                lock (otpLock)
                {
                    if (otpList == null)
                    {
                        throw new NullReferenceException("otpList is null");
                    }
                    return otpList.Count;
                }
            }
        }

        /// <summary>
        /// Count and this indexer lock separately, so an index taken from Count can be out of range
        /// after a ClearOtps. The ArgumentOutOfRangeException is logged and rethrown.
        /// </summary>
        public string this[int index]
        {
            get
            {
                lock (otpLock)
                {
                    try
                    {
                        if (otpList == null)
                        {
                            throw new NullReferenceException("otpList is null");
                        }

                        return otpList[index];
                    }
                    catch (Exception ex)
                    {
                        Logger.Log($"OtpManager.Indexer error: {ex.Message} | StackTrace: {ex.StackTrace}");
                        throw;
                    }
                }
            }
        }
    }
}
