/*
 * Wraps the server endpoints the app calls. Each method builds a TelvelioRequest for one of the
 * relative path constants, adds its parameters and passes it with a typed callback to
 * TELVELIO.TelvelioRequest, returning the Unity async operation. Results reach the caller only
 * through the callback as ResponseData of the expected type, which AppManager.HandleWebMessage can
 * check. The instance holds no state; the paths are shared statics.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using ZALRIZA;
using ChildAPP.Model;
using DateTime = System.DateTime;

namespace ChildAPP.Manager
{
    public class Caller
    {
        public Caller()
        {

        }
        /// <summary>
        /// Relative endpoint paths; each method reads its path when it builds the request.
        /// </summary>
        public static string PetGetstudentpetinfo = "pet/getStudentPetInfo";
        public static string PetGetpetlist = "pet/getPetList";
        public static string RankGetstudenthealthrecord = "rank/getStudentHealthRecord";
        public static string PropGetpropdatalist = "prop/getPropDataList";
        public static string PetUpdatestudentpetpointinfo = "pet/updateStudentPetPointInfo";

        /// <summary>
        /// °中圈获取学生宠物状态
        /// </summary>
        /// <param name="studentId">学生id</param>
        /// <param name="grade">班级id</param>
        public UnityWebRequestAsyncOperation GetStudentPetInfo(int studentId, int grade, Action<ResponseData<StudentPet>> callback)
        {
            var req = new TelvelioRequest(PetGetstudentpetinfo);
            req.AddParam("studentId", studentId);
            req.AddParam("grade", grade);
            // The response body is expected as a StudentPet.
            return TELVELIO.TelvelioRequest<StudentPet>(req, callback);
        }

        /// <summary>
        /// °中圈获取宠物列表
        /// </summary>
        public UnityWebRequestAsyncOperation GetPetList(Action<ResponseData<List<PetInfo>>> callback)
        {
            // Takes no parameters; the whole pet list comes back.
            return TELVELIO.TelvelioRequest<List<PetInfo>>(new TelvelioRequest(PetGetpetlist), callback);
        }

        /// <summary>
        /// 获取学生喝水，甜品记录
        /// </summary>
        /// <param name="studentId">学生id</param>
        /// <param name="date">日期</param>
        public UnityWebRequestAsyncOperation GetStudentHealthRecord(int studentId, DateTime date, Action<ResponseData<HealthRecord>> callback)
        {
            var req = new TelvelioRequest(RankGetstudenthealthrecord);
            req.AddParam("studentId", studentId);
            // Only the day part of the date is sent, in the yyyy-MM-dd form.
            req.AddParam("queryDate", date.ToString(Strings.DateFormat));
            return TELVELIO.TelvelioRequest<HealthRecord>(req, callback);
        }

        /// <summary>
        /// °中圈获取跑跑车道具
        /// </summary>
        /// <param name="studentId">学生id</param>
        /// <param name="grade">班级id</param>
        public UnityWebRequestAsyncOperation GetPropDataList(int studentId, int grade, Action<ResponseData<PropItemList>> callback)
        {
            // Same studentId and grade parameters as GetStudentPetInfo, on the prop endpoint.
            var req = new TelvelioRequest(PropGetpropdatalist);
            req.AddParam("studentId", studentId);
            req.AddParam("grade", grade);
            return TELVELIO.TelvelioRequest<PropItemList>(req, callback);
        }

        /// <summary>
        /// Sends the nickname to the pet point info endpoint; the response data is typed as a plain
        /// string.
        /// </summary>
        public UnityWebRequestAsyncOperation SendChangeNickName(int studentId, string nickName, Action<ResponseData<string>> callback)
        {
            var req = new TelvelioRequest(PetUpdatestudentpetpointinfo);
            req.AddParam("studentId", studentId);
            req.AddParam("nickName", nickName);
            // adoptTime is the device's local time at the call, in the 24-hour DateTimeFormat.
            req.AddParam("adoptTime", DateTime.Now.ToString(Strings.DateTimeFormat));
            return TELVELIO.TelvelioRequest<string>(req, callback);
        }
    }
}
