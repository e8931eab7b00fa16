using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace CALVATIA.Diagnostics
{
    /// <summary>
    /// Enum 확장 클래스
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// DescriptionAttribute의 Description 속성을 반환합니다.<br/>
        /// reflection으로 리턴되는 객체가 null일경우, InvalidOperationException이 발생합니다<br/>
        /// DescriptionAttribute이 없을경우, DescriptionNullException이 발생합니다.
        /// </summary>
        /// <param name="value">System.Enum Instance</param>
        /// <returns>DescriptionAttribute의 Description 속성</returns>
        public static string ToDescription(this Enum value)
            => value.GetType().GetMember(value.ToString()).FirstOrDefault().ThrowIfNull(new InvalidOperationException(
                $"{value.GetType().FullName}.{value}"))
                .GetCustomAttributes(typeof(DescriptionAttribute), false)
                .Cast<DescriptionAttribute>()
                .FirstOrDefault().ThrowIfNull(new DescriptionNullException(
                    $"{value.GetType().FullName}.{value}")).Description;
    }

    /// <summary>
    /// DescriptionAttribute 예외 클래스
    /// </summary>
    public class DescriptionNullException : Exception
    {
        /// <summary>
        /// 기본 생성자
        /// </summary>
        public DescriptionNullException()
        {

        }
        /// <summary>
        /// 메세지 매개변수를 사용하는 생성자
        /// </summary>
        /// <param name="message">예외 메세지</param>
        public DescriptionNullException(string message) : base(message)
        {

        }
    }
}
