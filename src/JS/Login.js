// Synchronize mode of second-level authentication: hidAction 1 and the second OTP box shown.
function ShowSync(chk) {
    document.querySelector('[id$=hidAction]').value = chk.checked ? '1' : '0';
    document.querySelector('[id$=divSync]').style.display = chk.checked ? 'block' : 'none';
}

window.onload = function () {
    var chk = document.getElementById('chkSync');
    if (chk) {
        ShowSync(chk);
    }
};
