// Posts data to url and shows the answer's msg in #msg; the answer is a JSON string of JSON.
async function send(url, data) {
    var res = await fetch(url, { method: "POST", body: data });
    if (res.redirected) {
        location.href = res.url;
        return {};
    }
    var answer = await res.json();
    try { answer = JSON.parse(answer); } catch (e) { answer = { msg: answer }; }
    document.getElementById("msg").textContent = answer.msg || "";
    return answer;
}

// The fields of a course form, with startdate and enddate as "yyyy-MM-dd HH:mm" and rowspan
// as the number of time slots between start and end.
function courseData(form) {
    var data = new FormData(form);
    data.set("startdate", form.date.value + " " + form.start.value);
    data.set("enddate", form.date.value + " " + form.end.value);
    data.set("rowspan", form.end.selectedIndex - form.start.selectedIndex);
    return data;
}
