using ChildAPP.Manager;
using VELTALIX;
using UnityEngine;


namespace ChildAPP.Controller
{
    /// <summary>
    /// 数据控制器
    /// </summary>
    public abstract class BaseCtrl : MonoBehaviour
    {
        /// <summary>
        /// 数据刷新之后执行
        /// </summary>
        public virtual void Refresh() { }

    }
}
