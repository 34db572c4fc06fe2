<%@ Page Language="C#" MasterPageFile="~/LoginMaster.master" %>
